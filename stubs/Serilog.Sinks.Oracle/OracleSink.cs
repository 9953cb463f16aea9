// Stand-in for Serilog.Sinks.Oracle (no registry serves it): writes batches of log events to the log table with parameterised INSERTs through ODP.NET.
using System.Data;
using System.Globalization;
using Oracle.ManagedDataAccess.Client;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Json;
using Serilog.Sinks.Oracle.Columns;

namespace Serilog.Sinks.Oracle;

/// <summary>
/// Wired as <c>WriteTo.Sink(new OracleSink(connectionString, "Logs", columnOptions), new BatchingOptions())</c>.
/// </summary>
public class OracleSink : IBatchedLogEventSink
{
    private readonly string connectionString;
    private readonly string tableName;
    private readonly ColumnOptions columnOptions;
    private bool triggersDisabled;

    public OracleSink(string connectionString, string tableName, ColumnOptions columnOptions)
    {
        this.connectionString = connectionString;
        this.tableName = tableName;
        this.columnOptions = columnOptions;
    }

    public async Task EmitBatchAsync(IReadOnlyCollection<LogEvent> batch)
    {
        var standard = columnOptions.Store.Where(c => c != StandardColumn.Id).ToList();
        var names = standard.Select(c => c.ToString()).Concat(columnOptions.AdditionalDataColumns.Select(c => c.ColumnName)).ToList();
        var sql = $"INSERT INTO \"{tableName}\" ({string.Join(", ", names.Select(n => $"\"{n}\""))}) VALUES ({string.Join(", ", names.Select((n, i) => ":p" + i))})";

        await using var connection = new OracleConnection(connectionString);
        await connection.OpenAsync();

        if (columnOptions.DisableTriggers && !triggersDisabled)
        {
            triggersDisabled = true;
            await using var alter = new OracleCommand($"ALTER TABLE \"{tableName}\" DISABLE ALL TRIGGERS", connection);
            await alter.ExecuteNonQueryAsync();
        }

        await using var transaction = connection.BeginTransaction();
        foreach (var logEvent in batch)
        {
            await using var command = new OracleCommand(sql, connection);
            var values = standard.Select(c => StandardValue(logEvent, c)).Concat(columnOptions.AdditionalDataColumns.Select(c => AdditionalValue(logEvent, c))).ToList();
            for (var i = 0; i < values.Count; i++)
            {
                command.Parameters.Add(new OracleParameter("p" + i, values[i] ?? DBNull.Value));
            }
            await command.ExecuteNonQueryAsync();
        }
        await transaction.CommitAsync();
    }

    public Task OnEmptyBatchAsync()
    {
        return Task.CompletedTask;
    }

    private static object StandardValue(LogEvent logEvent, StandardColumn column)
    {
        var json = new StringWriter();
        switch (column)
        {
            case StandardColumn.Message: return logEvent.RenderMessage();
            case StandardColumn.MessageTemplate: return logEvent.MessageTemplate.Text;
            case StandardColumn.Level: return logEvent.Level.ToString();
            // Local time, as the rest of the application stamps and compares log times.
            case StandardColumn.TimeStamp: return logEvent.Timestamp.LocalDateTime;
            case StandardColumn.Exception: return logEvent.Exception?.ToString();
            case StandardColumn.Properties:
                new JsonValueFormatter().Format(new StructureValue(logEvent.Properties.Select(p => new LogEventProperty(p.Key, p.Value))), json);
                return json.ToString();
            default:
                new JsonFormatter().Format(logEvent, json);
                return json.ToString();
        }
    }

    private static object AdditionalValue(LogEvent logEvent, DataColumn column)
    {
        if (!logEvent.Properties.TryGetValue(column.ColumnName, out var property))
        {
            return null;
        }

        var value = property is ScalarValue scalar ? scalar.Value : property.ToString();
        try
        {
            return value == null ? null : Convert.ChangeType(value, column.DataType, CultureInfo.InvariantCulture);
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
        {
            // A value that does not fit the column is left null rather than failing the whole batch.
            return null;
        }
    }
}
