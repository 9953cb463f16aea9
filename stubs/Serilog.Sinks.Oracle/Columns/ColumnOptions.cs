// Stand-in for Serilog.Sinks.Oracle (no registry serves it): which columns of the log table the sink writes.
using System.Data;

namespace Serilog.Sinks.Oracle.Columns;

public class ColumnOptions
{
    /// <summary>
    /// When set, the sink disables the table's triggers (once, before its first insert), so they do not fire on log inserts.
    /// </summary>
    public bool DisableTriggers { get; set; }

    /// <summary>
    /// The standard columns written, each to the column of its name; Id is the table's own key and is never written.
    /// </summary>
    public List<StandardColumn> Store { get; } = [.. Enum.GetValues<StandardColumn>()];

    /// <summary>
    /// Extra columns, each filled from the log event property of its name converted to its DataType; null when absent.
    /// </summary>
    public List<DataColumn> AdditionalDataColumns { get; set; } = [];
}

public enum StandardColumn
{
    Id,
    Message,
    MessageTemplate,
    Level,
    TimeStamp,
    Exception,
    Properties,
    LogEvent
}
