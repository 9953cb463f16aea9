/*
 * Measures how much storage the current Oracle user's segments occupy and decides whether that
 * total has reached the configured notification threshold. GetCurrentStatistics runs one aggregate
 * query over user_segments and copies its text columns into a DBStatistics object. On any
 * exception it sets ErrorOccurred and logs the message instead of throwing. IsDatabaseExceed calls
 * it, strips a KB, MB or GB suffix or treats the text as bytes, converts to gigabytes and compares
 * the result against NotificationThreshold. Shrink only logs that it is not implemented.
 */
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Options;
using NorvaVel.Reports.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Data;
using System.Globalization;

namespace NorvaVel.Reports.Services
{
    /// <summary>
    /// Perform database maintenance for an Oracle DB
    /// </summary>
    public class DatabaseMaintenanceOracle : IDatabaseMaintenance
    {
        private readonly IOptionsSnapshot<DatabaseMaintenanceOptions> optionsDatabase;
        private readonly ILogger<DatabaseMaintenance> logger;
        private readonly WebReportsDatabaseContext dbContext;

        public DatabaseMaintenanceOracle(
            IOptionsSnapshot<DatabaseMaintenanceOptions> optionsDatabase,
            ILogger<DatabaseMaintenance> logger,
            WebReportsDatabaseContext dbContext)
        {
            this.optionsDatabase = optionsDatabase;
            this.logger          = logger;
            this.dbContext       = dbContext;
        }

        public DatabaseMaintenanceOptions MaintenanceOptions => optionsDatabase.Value;

        /// <summary>
        /// Checks if current DB size exceeds the configured notification threshold.
        /// </summary>
        public bool IsDatabaseExceed(out decimal size)
        {
            var stats = GetCurrentStatistics();
            // A failed read reports size 0 and not exceeded, so errors never trigger a
            // notification.
            if (stats.ErrorOccurred)
            {
                size = 0;
                return false;
            }

            // normalize to uppercase for easier parsing
            var raw = stats.database_size.ToUpperInvariant().Trim();

            // The query always appends ' MB', so the MB branch is the one normally taken. Each
            // branch removes the three-character suffix, including its leading space, before
            // parsing.
            if (raw.EndsWith(" KB"))
            {
                raw  = raw.Substring(0, raw.Length - 3);
                size = decimal.Parse(raw, CultureInfo.InvariantCulture) / 1024 / 1024;
            }
            else if (raw.EndsWith(" MB"))
            {
                // Oracle formats the number with the session's decimal separator, which can be a
                // comma; swapping it for a dot lets invariant parsing succeed. Example: '1536 MB'
                // becomes 1536 / 1024 = 1.5 GB.
                raw  = raw.Substring(0, raw.Length - 3).Replace(',', '.');
                size = decimal.Parse(raw, CultureInfo.InvariantCulture) / 1024;
            }
            else if (raw.EndsWith(" GB"))
            {
                raw  = raw.Substring(0, raw.Length - 3);
                size = decimal.Parse(raw, CultureInfo.InvariantCulture);
            }
            else
            {
                // assume bytes
                var bytes = decimal.Parse(raw, CultureInfo.InvariantCulture);
                size = bytes / 1024 / 1024 / 1024;
            }

            // Inclusive comparison in gigabytes against the snapshot's current threshold.
            return size >= MaintenanceOptions.NotificationThreshold;
        }

        /// <summary>
        /// Gathers statistics about the Oracle DB “database” (schema).
        /// Note: Oracle doesn’t have a clean 1:1 equivalent of SHOW TABLE STATUS,
        /// so we’ll compute sizes by summing the schema's data and index segments.
        /// </summary>
        public DBStatistics GetCurrentStatistics()
        {
            var stats = new DBStatistics();
            try
            {
                using var command = dbContext.Database.GetDbConnection().CreateCommand();
                // The query returns one aggregate row over user_segments, with sizes in MB split
                // by whether segment_type is INDEX and UNUSED fixed to the text N/A. NVL makes
                // DATABASE_SIZE read '0 MB' when the user owns no segments, which parses to 0.
                command.CommandText = @"
SELECT
    -- total allocated to this schema
    ROUND(NVL(SUM(bytes),0)/1024/1024,2) || ' MB'     AS DATABASE_SIZE,
    -- total data (non-index) segments
    ROUND(SUM(CASE segment_type WHEN 'INDEX' THEN 0 ELSE bytes END)/1024/1024,2)
        || ' MB'                                        AS DATA,
    -- total index segments
    ROUND(SUM(CASE segment_type WHEN 'INDEX' THEN bytes ELSE 0 END)/1024/1024,2)
        || ' MB'                                        AS INDEX_SIZE,
    -- reserved is sum of all segments
    ROUND(SUM(bytes)/1024/1024,2) || ' MB'            AS RESERVED,
    -- if you have DBA_FREE_SPACE privileges, you can uncomment this:
    --ROUND((SELECT SUM(bytes)/1024/1024 FROM dba_free_space WHERE tablespace_name IN (SELECT default_tablespace FROM user_users)),2)
    --    || ' MB'                                      AS UNUSED,
    'N/A'                                              AS UNUSED
FROM user_segments
";
                // The connection must be open before executing. CloseConnection closes it again
                // when the reader is disposed at the end of the try block.
                dbContext.Database.OpenConnection();
                using var reader = command.ExecuteReader(CommandBehavior.CloseConnection);
                // An aggregate without GROUP BY returns exactly one row, so a single Read is
                // enough.
                if (reader.Read())
                {
                    stats.database_size    = reader["DATABASE_SIZE"]?.ToString();
                    stats.data             = reader["DATA"]?.ToString();
                    stats.index_size       = reader["INDEX_SIZE"]?.ToString();
                    stats.reserved         = reader["RESERVED"]?.ToString();
                    stats.unused           = reader["UNUSED"]?.ToString();
                    // unallocated_space isn’t directly returned so leave null
                }
            }
            catch (Exception e)
            {
                stats.ErrorOccurred = true;
                // Only the message text is logged; the exception object itself is not passed.
                logger.LogApplication(
                    message: $"DatabaseMaintenanceOracle | Error getting Oracle DB stats: {e.Message}"
                );
            }
            return stats;
        }

        public void MaintainIndexes()
        {
        }

        public void Shrink()
        {
            // Only records a log entry; no database command is issued.
            logger.LogApplication(message: "DatabaseMaintenanceOracle | Oracle shrink is not implemented.");
        }
    }
}
