/*
 * Builds the Serilog Oracle sink column options, with database triggers disabled, several standard
 * columns removed and ten application fields added as typed DataColumns.
 */
using System.Data;
using System.Runtime.Versioning;

using Serilog.Sinks.Oracle.Columns;

namespace NorvaVel.Reports.Web.Extensions;

public class LoggingConfigurationOracle
{
    /// <summary>
    /// Get the OracleSinkColumnOptions
    /// </summary>
    /// <returns>ColumnOptions for the Oracle Logger DB Sink</returns>
    public ColumnOptions GetOracleSinkColumnOptions()
    {
        var options = new ColumnOptions
        {
            DisableTriggers = true
        };
        // Unlike the SQL Server column set, this one removes Properties and LogEvent and leaves
        // TraceId and SpanId untouched.
        options.Store.Remove(StandardColumn.Properties);
        options.Store.Remove(StandardColumn.MessageTemplate);
        options.Store.Remove(StandardColumn.Id);
        options.Store.Remove(StandardColumn.Level);
        options.Store.Remove(StandardColumn.LogEvent);

        // The names and types match the SQL Server additional columns, so both sinks record the
        // same application fields.
        options.AdditionalDataColumns =
        [
            new DataColumn("ApplicationType", typeof(string)),
            new DataColumn("ErrorType", typeof(string)),
            new DataColumn("Version", typeof(string)),
            new DataColumn("Process", typeof(string)),
            new DataColumn("MemoryUsage", typeof(int)),
            new DataColumn("AvailableMemory", typeof(int)),
            new DataColumn("UserId", typeof(string)),
            new DataColumn("ErrorId", typeof(int)),
            new DataColumn("ConnectionProfileID", typeof(int)),
            new DataColumn("ViewId", typeof(string))
        ];

        return options;
    }
}
