using MySql.Data.MySqlClient;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.Oracle.Columns;

namespace NorvaVel.Reports.Web.Extensions;

/// <summary>
/// Writes log events to the log table on MySQL as OracleSink does on Oracle, into the columns of
/// LoggingConfigurationOracle: wired as <c>WriteTo.Sink(new MySqlSink(connectionString, "Logs",
/// columnOptions), new BatchingOptions())</c>, Serilog batches the events; one parameterised INSERT
/// per event, one transaction per batch. Of the standard columns the table has Message, TimeStamp
/// and Exception; the extra columns take the event property of their name, null when absent.
/// </summary>
public class MySqlSink(string connectionString, string tableName, ColumnOptions columnOptions) : IBatchedLogEventSink
{
    public async Task EmitBatchAsync(IReadOnlyCollection<LogEvent> batch)
    {
        var names = columnOptions.Store.Where(c => c != StandardColumn.Id).Select(c => c.ToString())
            .Concat(columnOptions.AdditionalDataColumns.Select(c => c.ColumnName)).ToList();
        var sql = $"INSERT INTO `{tableName}` ({string.Join(", ", names.Select(n => $"`{n}`"))}) VALUES ({string.Join(", ", names.Select(n => "@" + n))})";

        await using var connection = new MySqlConnection(connectionString);
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        foreach (var logEvent in batch)
        {
            await using var command = new MySqlCommand(sql, connection, transaction);
            foreach (var name in names)
            {
                command.Parameters.AddWithValue("@" + name, Value(logEvent, name));
            }
            await command.ExecuteNonQueryAsync();
        }
        await transaction.CommitAsync();
    }

    private static object Value(LogEvent logEvent, string column) => column switch
    {
        nameof(StandardColumn.Message) => logEvent.RenderMessage(),
        // Local time, as the rest of the application stamps and compares log times.
        nameof(StandardColumn.TimeStamp) => logEvent.Timestamp.LocalDateTime,
        nameof(StandardColumn.Exception) => logEvent.Exception?.ToString(),
        _ => logEvent.Properties.TryGetValue(column, out var value) && value is ScalarValue scalar ? scalar.Value : null
    };
}
