/*
 * Holds one T-SQL batch that defragments indexes in the current database. The batch takes an
 * exclusive session app lock, then selects user indexes and heaps whose leaf-level fragmentation
 * is at least 20 percent. Indexes under 30 percent are reorganized and those at or above it are
 * rebuilt, and heaps are always rebuilt. A failed statement is recorded and the loop moves on.
 * Counts and errors come back as result sets.
 */
namespace NorvaVel.Reports.Services;

/// <summary>
/// The caller reads CommandText and must read the result sets. A single row with a negative
/// LockResult means the lock was busy and no index was touched. Otherwise a second set lists any
/// failures.
/// </summary>
internal static class SqlServerIndexMaintenance
{
    /// <summary>
    /// LockTimeout 0 makes sp_getapplock return a negative code at once instead of waiting, so a
    /// concurrent run exits with zero counts. Fragmentation is the MAX over an index's partitions:
    /// one partition at 35 percent and another at 5 rebuilds the whole index, while a maximum of 25
    /// reorganizes it. ONLINE = ON is appended only when the server reports EngineEdition 3. An
    /// ALTER error stays inside the loop, so the cursor and lock are still released normally. The
    /// outer CATCH frees them only for other errors, and then rethrows.
    /// </summary>
    internal const string CommandText = @"SET NOCOUNT ON;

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
}
