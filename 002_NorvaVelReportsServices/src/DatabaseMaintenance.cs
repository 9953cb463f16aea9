/*
 * Performs database housekeeping through the EF context's connection: reading space usage, judging
 * it against a configured threshold, defragmenting indexes and shrinking the database.
 * IsDatabaseExceed builds on GetCurrentStatistics, turning the size text returned by sp_spaceused
 * into gigabytes before comparing. MaintainIndexes sends one T-SQL batch that serializes itself
 * with an application lock, reorganizes or rebuilds fragmented indexes and returns a summary row
 * plus failure rows, which the C# side turns into log entries. Options come through
 * IOptionsSnapshot, so the threshold reflects the configuration of the current scope.
 */
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Options;
using NorvaVel.Reports.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Data;

namespace NorvaVel.Reports.Services
{
    public class DatabaseMaintenance : IDatabaseMaintenance
    {
        /// <summary>
        /// Every log entry written by MaintainIndexes carries this id as its errorId, so its start,
        /// skip, failure and finish messages share one identifier.
        /// </summary>
        public const int IndexMaintenanceLogId = 485;

        private readonly IOptionsSnapshot<DatabaseMaintenanceOptions> optionsDatabase;
        private readonly ILogger<DatabaseMaintenance> logger;

        private readonly WebReportsDatabaseContext dbContext;

        public DatabaseMaintenance(
            IOptionsSnapshot<DatabaseMaintenanceOptions> optionsDatabase,
            ILogger<DatabaseMaintenance> logger,
            WebReportsDatabaseContext dbContext
            )
        {
            this.dbContext = dbContext;
            this.logger = logger;
            this.optionsDatabase = optionsDatabase;
        }

        public DatabaseMaintenanceOptions MaintenanceOptions => optionsDatabase.Value;

        /// <summary>
        /// Converts the reported size to gigabytes by its unit suffix, checked in the order KB, MB,
        /// GB ignoring case, and compares it with NotificationThreshold in the same unit. For
        /// example, "1536.00 MB" loses its spaces and suffix, parses as 1536.00 and divides once by
        /// 1024 to give 1.5. When statistics failed, size is 0 and the result is false, so a read
        /// error never reports an exceeded database.
        /// </summary>
        public bool IsDatabaseExceed(out decimal size)
        {
            var stats = GetCurrentStatistics();
            if (stats.ErrorOccurred == false)
            {
                //解析出DataBase使用容量
                if (stats.database_size.Contains("KB", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Spaces are stripped before parsing because the value has a space before the
                    // unit; parsing uses the invariant culture so the decimal point is read the
                    // same on every server locale.
                    stats.database_size = stats.database_size.Replace(" ", "").Replace("KB", "", StringComparison.InvariantCultureIgnoreCase);
                    size = Decimal.Parse(stats.database_size ?? "0", System.Globalization.CultureInfo.InvariantCulture) / 1024 / 1024;
                }
                else if (stats.database_size.Contains("MB", StringComparison.InvariantCultureIgnoreCase))
                {
                    stats.database_size = stats.database_size.Replace(" ", "").Replace("MB", "", StringComparison.InvariantCultureIgnoreCase);
                    size = Decimal.Parse(stats.database_size ?? "0", System.Globalization.CultureInfo.InvariantCulture) / 1024;
                }
                else if (stats.database_size.Contains("GB", StringComparison.InvariantCultureIgnoreCase))
                {
                    stats.database_size = stats.database_size.Replace(" ", "").Replace("GB", "", StringComparison.InvariantCultureIgnoreCase);
                    size = Decimal.Parse(stats.database_size ?? "0", System.Globalization.CultureInfo.InvariantCulture);
                }
                else
                {
                    // Without a unit the number is taken as bytes and divided by 1024 three times;
                    // an empty value counts as 0.
                    stats.database_size = String.IsNullOrEmpty(stats.database_size) ? "0" : stats.database_size.Replace(" ", "");
                    size = Decimal.Parse(stats.database_size, System.Globalization.CultureInfo.InvariantCulture) / 1024 / 1024 / 1024;
                }
                return size >= optionsDatabase.Value.NotificationThreshold;
            }
            else
            {
                size = 0;
                return false;
            }
        }

        /// <summary>
        /// Runs sp_spaceused, whose first result set holds the database name, size and unallocated
        /// space and whose second holds reserved, data, index and unused sizes; each loop keeps the
        /// last row read. Errors are not rethrown: they are logged, ErrorOccurred is set and
        /// whatever was filled in before the failure is returned.
        /// </summary>
        public DBStatistics GetCurrentStatistics()
        {
            string sql = "EXEC sp_spaceused;";
            var dbStats = new DBStatistics();
            try
            {
                using (var cmd = dbContext.Database.GetDbConnection().CreateCommand())
                {
                    cmd.CommandText = sql;
                    dbContext.Database.OpenConnection();
                    // CloseConnection makes disposing the reader close the connection opened just
                    // above.
                    using (var reader = cmd.ExecuteReader(CommandBehavior.CloseConnection))
                    {
                        while (reader.Read())
                        {
                            dbStats.database_name = reader["database_name"].ToString();
                            dbStats.database_size = reader["database_size"].ToString();
                            dbStats.unallocated_space = reader["unallocated space"].ToString();
                        }
                        reader.NextResult();
                        while (reader.Read())
                        {
                            dbStats.reserved = reader["reserved"].ToString();
                            dbStats.data = reader["data"].ToString();
                            dbStats.index_size = reader["index_size"].ToString();
                            dbStats.unused = reader["unused"].ToString();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                dbStats.ErrorOccurred = true;
                logger.LogApplication(e, "Error : DatabaseMaintenance" + " | " + e.Message, new LogAction { ApplicationType = "WebReports", ErrorType = "Error" });
            }

            return dbStats;
        }

        /// <summary>
        /// Does nothing on providers other than SQL Server. Indexes at or above 20% fragmentation
        /// are reorganized and those at or above 30% are rebuilt, so 25% reorganizes and 35%
        /// rebuilds, while heaps, index id 0, are always rebuilt once they reach 20%.
        /// </summary>
        public void MaintainIndexes()
        {
            if (!dbContext.Database.IsSqlServer())
            {
                return;
            }

            logger.LogApplication(
                "SQL Server index defragmentation started (reorganize at 20%, rebuild at 30%).",
                "Background",
                errorId: IndexMaintenanceLogId);

            using var command = dbContext.Database.GetDbConnection().CreateCommand();
            // The batch takes a session-owned application lock with zero wait, so a second caller
            // gets a negative result at once instead of blocking. Indexes are processed most
            // fragmented first, and ONLINE = ON is used only when EngineEdition is 3. A failure on
            // one index is counted and recorded without stopping the loop; any other error closes
            // the cursor, releases the lock and is rethrown.
            command.CommandText = @"SET NOCOUNT ON;

DECLARE @ReorgThreshold FLOAT = 20.0, @RebuildThreshold FLOAT = 30.0;
DECLARE @OnlineOption NVARCHAR(30) = CASE
    WHEN CAST(SERVERPROPERTY('EngineEdition') AS INT) = 3
    THEN N' WITH (ONLINE = ON)' ELSE N'' END;
DECLARE @LockResult INT, @Reorganized INT = 0, @Rebuilt INT = 0, @Failed INT = 0;
DECLARE @Errors TABLE (ObjectName NVARCHAR(776), ErrorMessage NVARCHAR(4000));

-- A database-scoped session lock also prevents concurrent work across host instances.
EXEC @LockResult = sys.sp_getapplock
    @Resource = N'WebReports.DatabaseMaintenance.Indexes',
    @LockMode = N'Exclusive', @LockOwner = N'Session', @LockTimeout = 0;
IF @LockResult < 0
BEGIN
    SELECT @LockResult AS LockResult, @Reorganized AS Reorganized,
        @Rebuilt AS Rebuilt, @Failed AS Failed;
    RETURN;
END;

BEGIN TRY
    DECLARE @SchemaName SYSNAME, @TableName SYSNAME, @IndexId INT,
        @IndexName SYSNAME, @FragmentationPercent FLOAT,
        @ObjectName NVARCHAR(776), @SQL NVARCHAR(MAX), @IsRebuild BIT;

    DECLARE index_cursor CURSOR LOCAL FAST_FORWARD FOR
    SELECT SCHEMA_NAME(t.schema_id), t.name, s.index_id, i.name,
        MAX(s.avg_fragmentation_in_percent)
    FROM sys.dm_db_index_physical_stats(DB_ID(), NULL, NULL, NULL, 'LIMITED') AS s
    JOIN sys.tables AS t ON s.object_id = t.object_id
    JOIN sys.indexes AS i ON s.object_id = i.object_id AND s.index_id = i.index_id
    WHERE t.is_ms_shipped = 0 AND t.is_memory_optimized = 0
        AND i.type IN (0, 1, 2) AND i.is_disabled = 0 AND i.is_hypothetical = 0
        AND s.index_level = 0 AND s.alloc_unit_type_desc = N'IN_ROW_DATA'
    -- The DMV has multiple rows for partitions; maintain each whole index/heap once.
    GROUP BY t.schema_id, t.name, s.index_id, i.name
    HAVING MAX(s.avg_fragmentation_in_percent) >= @ReorgThreshold
    ORDER BY MAX(s.avg_fragmentation_in_percent) DESC;

    OPEN index_cursor;
    FETCH NEXT FROM index_cursor
        INTO @SchemaName, @TableName, @IndexId, @IndexName, @FragmentationPercent;
    WHILE @@FETCH_STATUS = 0
    BEGIN
        SET @ObjectName = QUOTENAME(@SchemaName) + N'.' + QUOTENAME(@TableName);
        SET @IsRebuild = CASE WHEN @IndexId = 0
            OR @FragmentationPercent >= @RebuildThreshold THEN 1 ELSE 0 END;
        IF @IndexId = 0
            SET @SQL = N'ALTER TABLE ' + @ObjectName + N' REBUILD' + @OnlineOption + N';';
        ELSE
        BEGIN
            SET @SQL = N'ALTER INDEX ' + QUOTENAME(@IndexName) + N' ON ' + @ObjectName
                + CASE WHEN @IsRebuild = 1 THEN N' REBUILD' + @OnlineOption
                    ELSE N' REORGANIZE' END + N';';
            SET @ObjectName = @ObjectName + N'.' + QUOTENAME(@IndexName);
        END;

        BEGIN TRY
            EXEC sys.sp_executesql @SQL;
            IF @IsRebuild = 1 SET @Rebuilt = @Rebuilt + 1;
            ELSE SET @Reorganized = @Reorganized + 1;
        END TRY
        BEGIN CATCH
            SET @Failed = @Failed + 1;
            INSERT INTO @Errors (ObjectName, ErrorMessage) VALUES (@ObjectName, ERROR_MESSAGE());
        END CATCH;

        FETCH NEXT FROM index_cursor
            INTO @SchemaName, @TableName, @IndexId, @IndexName, @FragmentationPercent;
    END;
    CLOSE index_cursor;
    DEALLOCATE index_cursor;
    EXEC sys.sp_releaseapplock
        @Resource = N'WebReports.DatabaseMaintenance.Indexes', @LockOwner = N'Session';
END TRY
BEGIN CATCH
    IF CURSOR_STATUS('local', 'index_cursor') >= 0 CLOSE index_cursor;
    IF CURSOR_STATUS('local', 'index_cursor') >= -1 DEALLOCATE index_cursor;
    EXEC sys.sp_releaseapplock
        @Resource = N'WebReports.DatabaseMaintenance.Indexes', @LockOwner = N'Session';
    THROW;
END CATCH;

SELECT @LockResult AS LockResult, @Reorganized AS Reorganized,
    @Rebuilt AS Rebuilt, @Failed AS Failed;
SELECT ObjectName, ErrorMessage FROM @Errors;";
            // Rebuilds can run long, so the command may take up to 3600 seconds, one hour.
            command.CommandTimeout = 3600;

            // The connection is opened explicitly and closed in finally so the batch runs on one
            // session for its whole length, which the session-owned lock depends on.
            dbContext.Database.OpenConnection();
            try
            {
                using var reader = command.ExecuteReader();
                // The summary row is the first result set both when the lock is missed and after a
                // full run.
                if (!reader.Read())
                {
                    throw new InvalidOperationException(
                        "SQL Server index maintenance returned no summary.");
                }

                int lockResult = reader.GetInt32(0);
                // With a zero timeout, -1 from sp_getapplock means the lock was not granted in
                // time, that is, another session holds it, which is an expected skip and not an
                // error.
                if (lockResult == -1)
                {
                    logger.LogApplication(
                        "SQL Server index defragmentation skipped because another instance is maintaining this database.",
                        "Background",
                        errorId: IndexMaintenanceLogId);
                    return;
                }

                // Other negative lock results are treated as errors.
                if (lockResult < 0)
                {
                    throw new InvalidOperationException(
                        $"SQL Server index maintenance lock failed ({lockResult}).");
                }

                int reorganized = reader.GetInt32(1);
                int rebuilt = reader.GetInt32(2);
                int failures = reader.GetInt32(3);

                // The failure rows arrive only in the second result set, one row per object whose
                // statement failed, with the quoted object name and the server's message.
                if (reader.NextResult())
                {
                    while (reader.Read())
                    {
                        logger.LogApplication(
                            $"SQL Server index defragmentation failed for {reader.GetString(0)}: {reader.GetString(1)}",
                            "Background",
                            "Error",
                            errorId: IndexMaintenanceLogId);
                    }
                }

                // The summary is logged at Error level whenever at least one object failed,
                // otherwise at Info.
                logger.LogApplication(
                    $"SQL Server index defragmentation finished: {reorganized} indexes reorganized, {rebuilt} indexes/heaps rebuilt, {failures} failures.",
                    "Background",
                    failures == 0 ? "Info" : "Error",
                    errorId: IndexMaintenanceLogId);
            }
            finally
            {
                dbContext.Database.CloseConnection();
            }
        }

        /// <summary>
        /// Unlike GetCurrentStatistics, a failure here is logged and then rethrown to the caller.
        /// </summary>
        public void Shrink()
        {

            string sql = @"DBCC SHRINKDATABASE(0);";

            try
            {
                using (var cmd = dbContext.Database.GetDbConnection().CreateCommand())
                {
                    cmd.CommandText = sql;
                    dbContext.Database.OpenConnection();
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                logger.LogApplication(e, "Error : DatabaseMaintenance" + " | " + e.Message, new LogAction { ApplicationType = "WebReports", ErrorType = "Error" });
                throw;
            }

        }

    }
}
