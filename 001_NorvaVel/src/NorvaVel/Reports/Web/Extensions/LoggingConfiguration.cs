/*
 * Builds the Serilog SQL Server sink settings: the target table and its column layout. The two
 * methods are independent, and each call returns a new object. The column set drops several
 * standard columns and adds ten application fields, which match the names in the Oracle sink
 * configuration.
 */
using System.Collections.Generic;
using System.Data;

using Serilog.Sinks.MSSqlServer;

namespace NorvaVel.Reports.Web.Extensions;

public class LoggingConfiguration
{
    /// <summary>
    /// Get the SqlSinkOptions
    /// </summary>
    /// <returns>SqlSinkOptions for the MSSql Logger DB Sink</returns>
    public MSSqlServerSinkOptions GetSqlSinkOptions()
    {
        MSSqlServerSinkOptions options = new()
        {
            TableName = "Logs",
            AutoCreateSqlTable = false
        };

        return options;
    }

    public ColumnOptions GetSqlSinkColumnOptions()
    {
        ColumnOptions columnOptions = new();
        // Removing these standard columns keeps them out of each insert, so the table needs no
        // fields for them.
        columnOptions.Store.Remove(StandardColumn.TraceId);
        columnOptions.Store.Remove(StandardColumn.MessageTemplate);
        columnOptions.Store.Remove(StandardColumn.Id);
        columnOptions.Store.Remove(StandardColumn.Level);
        columnOptions.Store.Remove(StandardColumn.SpanId);

        // Additional columns are filled from log event properties of the same name. DataLength -1
        // on the NVarChar columns gives nvarchar(max), so long values such as Process or ViewId
        // are not cut to a fixed width.
        columnOptions.AdditionalColumns = [];
        columnOptions.AdditionalColumns.Add(new SqlColumn("ApplicationType", SqlDbType.NVarChar) { DataLength = -1 });
        columnOptions.AdditionalColumns.Add(new SqlColumn("ErrorType", SqlDbType.NVarChar) { DataLength = -1 });
        columnOptions.AdditionalColumns.Add(new SqlColumn("Version", SqlDbType.NVarChar) { DataLength = -1 });
        columnOptions.AdditionalColumns.Add(new SqlColumn("Process", SqlDbType.NVarChar) { DataLength = -1 });
        columnOptions.AdditionalColumns.Add(new SqlColumn("MemoryUsage", SqlDbType.Int) { DataLength = -1 });
        columnOptions.AdditionalColumns.Add(new SqlColumn("AvailableMemory", SqlDbType.Int) { DataLength = -1 });
        columnOptions.AdditionalColumns.Add(new SqlColumn("UserId", SqlDbType.NVarChar) { DataLength = -1 });
        columnOptions.AdditionalColumns.Add(new SqlColumn("ErrorId", SqlDbType.Int) { DataLength = -1 });
        columnOptions.AdditionalColumns.Add(new SqlColumn("ConnectionProfileID", SqlDbType.Int) { DataLength = -1 });
        columnOptions.AdditionalColumns.Add(new SqlColumn("ViewId", SqlDbType.NVarChar) { DataLength = -1 });

        return columnOptions;

    }
}
