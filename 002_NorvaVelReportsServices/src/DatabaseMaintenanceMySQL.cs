/*
 * Measures the size of the current MySQL schema from information_schema.TABLES and decides whether
 * it has reached the configured notification threshold. GetCurrentStatistics runs two queries in
 * one command and fills a DBStatistics object. When anything fails, it sets ErrorOccurred and logs
 * instead of throwing. IsDatabaseExceed calls it and turns the size text into gigabytes, using a
 * KB, MB or GB suffix or else treating the value as bytes. It then compares that figure with
 * NotificationThreshold, read from an options snapshot.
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
using System.Linq;

namespace NorvaVel.Reports.Services
{
    public class DatabaseMaintenanceMySQL : IDatabaseMaintenance
    {
        /// <summary>
        /// Value is read on each threshold check rather than copied into a field, so each check
        /// uses the snapshot's current settings.
        /// </summary>
        private readonly IOptionsSnapshot<DatabaseMaintenanceOptions> optionsDatabase;
        private readonly ILogger<DatabaseMaintenance> logger;
        private readonly WebReportsDatabaseContext dbContext;
        public DatabaseMaintenanceMySQL(IOptionsSnapshot<DatabaseMaintenanceOptions> optionsDatabase, ILogger<DatabaseMaintenance> logger, WebReportsDatabaseContext dbContext)
        {
            this.dbContext = dbContext;
            this.logger = logger;
            this.optionsDatabase = optionsDatabase;
        }
        public DatabaseMaintenanceOptions MaintenanceOptions => optionsDatabase.Value;

        public bool IsDatabaseExceed(out decimal size)
        {
            var stats = GetCurrentStatistics();
            if (!stats.ErrorOccurred)
            {
                // The schema query returns a bare byte count with no unit, so with data from
                // GetCurrentStatistics the suffix branches are skipped and the final else branch
                // runs.
                if (stats.database_size.Contains("KB", StringComparison.InvariantCultureIgnoreCase))
                {
                    stats.database_size = stats.database_size.Replace(" ", "").Replace("KB", "", StringComparison.InvariantCultureIgnoreCase);
                    // Kilobytes divided by 1024 twice gives gigabytes, the unit every branch ends
                    // in.
                    size = decimal.Parse(stats.database_size ?? "0", CultureInfo.InvariantCulture) / 1024 / 1024;
                }
                else if (stats.database_size.Contains("MB", StringComparison.InvariantCultureIgnoreCase))
                {
                    stats.database_size = stats.database_size.Replace(" ", "").Replace("MB", "", StringComparison.InvariantCultureIgnoreCase);
                    size = decimal.Parse(stats.database_size ?? "0", CultureInfo.InvariantCulture) / 1024;
                }
                else if (stats.database_size.Contains("GB", StringComparison.InvariantCultureIgnoreCase))
                {
                    stats.database_size = stats.database_size.Replace(" ", "").Replace("GB", "", StringComparison.InvariantCultureIgnoreCase);
                    size = decimal.Parse(stats.database_size ?? "0", CultureInfo.InvariantCulture);
                }
                else
                {
                    stats.database_size = string.IsNullOrEmpty(stats.database_size) ? "0" : stats.database_size.Replace(" ", "");
                    // Bytes to gigabytes: for example 5368709120 / 1024 / 1024 / 1024 = 5, which
                    // returns true when NotificationThreshold is 5 or less.
                    size = decimal.Parse(stats.database_size, CultureInfo.InvariantCulture) / 1024 / 1024 / 1024;
                }
                // The comparison is inclusive, so a size equal to the threshold counts as
                // exceeded.
                return size >= this.optionsDatabase.Value.NotificationThreshold;
            }
            // A failed statistics read reports size 0 and not exceeded, so an error never raises a
            // notification.
            size = 0;
            return false;
        }

        public DBStatistics GetCurrentStatistics()
        {
            // Two statements run in one command. The first gives the raw byte total of data, index
            // and free space for the schema chosen by DATABASE(), plus free space as MB text. The
            // second gives the same totals as megabyte text.
            string query = @"SELECT table_schema AS database_name,
		       ROUND(SUM(data_length + index_length + data_free), 2) AS database_size,
		       CONCAT(ROUND(SUM(data_free) / 1024 /1024, 2), ' MB') AS unallocated_space
        		FROM information_schema.TABLES
        		WHERE table_schema = DATABASE()
        		GROUP BY table_schema;
        
        		SELECT CONCAT(ROUND(SUM(data_length + index_length + data_free) / 1024 /1024, 2), ' MB') AS reserved,
        		       CONCAT(ROUND(SUM(data_length) / 1024 /1024, 2), ' MB') AS data,
        		       CONCAT(ROUND(SUM(index_length) / 1024 /1024, 2), ' MB') AS index_size,
        		       CONCAT(ROUND(SUM(data_free) / 1024 /1024, 2), ' MB') AS unused
        		FROM information_schema.TABLES
        		WHERE TABLE_SCHEMA = DATABASE();";

            var stats = new DBStatistics();
            try
            {
                using (var command = dbContext.Database.GetDbConnection().CreateCommand())
                {
                    command.CommandText = query;
                    // Creating a command does not open the connection, so it is opened here.
                    // CloseConnection on the reader closes it again when the reader is disposed.
                    dbContext.Database.OpenConnection();

                    using (var reader = command.ExecuteReader(CommandBehavior.CloseConnection))
                    {
                        // Filtering on the single DATABASE() schema yields at most one row. If
                        // several were read, the last one would win.
                        while (reader.Read())
                        {
                            stats.database_size = Convert.ToString(reader["database_size"], CultureInfo.InvariantCulture);
                            stats.unallocated_space = reader["unallocated_space"].ToString();
                        }

                        // Moves to the second SELECT's result set; these fields stay unset if that
                        // set has no rows.
                        reader.NextResult();
                        while (reader.Read())
                        {
                            stats.reserved = reader["reserved"].ToString();
                            stats.data = reader["data"].ToString();
                            stats.index_size = reader["index_size"].ToString();
                            stats.unused = reader["unused"].ToString();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions from opening, executing or reading are not rethrown. The flag tells
                // callers such as IsDatabaseExceed to ignore the partly filled object.
                stats.ErrorOccurred = true;
                this.logger.LogApplication(ex: e, message: "Error : DatabaseMaintenance | " + e.Message, details: new LogAction() { ApplicationType = "WebReports", ErrorType = "Error" });
            }
            return stats;
        }

        public void Shrink()
        {
        }

        public void MaintainIndexes()
        {
        }
    }
}
