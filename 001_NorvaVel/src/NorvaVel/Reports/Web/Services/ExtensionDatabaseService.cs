/*
 * Runs an extension's raw SQL on the WebReports database's own connection. QueryAsync reads rows
 * up to a limit, and ExecuteAsync returns the affected-row count. Both first get the extension's
 * table prefix through GetTablePrefix and pass it to ExtensionSqlSafety.ValidateModuleDatabaseSql,
 * with writes allowed only for ExecuteAsync. Both borrow the DbContext's connection and open it
 * only when it is not already open. They close it afterwards only if they opened it, so a
 * connection the caller already holds open stays open. CreateCommand checks that the supplied
 * parameters match the SQL exactly, adjusts parameter markers for Oracle providers, and clamps the
 * timeout.
 */
using NorvaVel.Reports.Extensibility;
using NorvaVel.Reports.Web.Extensions.CustomerModules;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using WebDb = NorvaVel.Reports.Database;

namespace NorvaVel.Reports.Web.Services;

public sealed class ExtensionDatabaseService : IExtensionDatabaseService
{
    private readonly WebDb.WebReportsDatabaseContext dbContext;
    private readonly ExtensionCatalog catalog;
    private readonly ExtensionHostOptions options;

    public ExtensionDatabaseService(
        WebDb.WebReportsDatabaseContext dbContext,
        ExtensionCatalog catalog,
        IOptions<ExtensionHostOptions> options)
    {
        this.dbContext = dbContext;
        this.catalog = catalog;
        this.options = options.Value;
    }

    public async Task<ExtensionDatabaseResult> QueryAsync(ExtensionDatabaseQuery query, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        // The prefix lookup and SQL validation come before the MaxRows check. An unavailable
        // module or rejected SQL is therefore reported first.
        string tablePrefix = GetTablePrefix(query.ModuleId);
        ExtensionSqlSafety.ValidateModuleDatabaseSql(query.Sql, tablePrefix, allowWrites: false);

        int effectiveMaximum = Math.Max(1, options.QueryMaximumRows);
        if (query.MaxRows < 1 || query.MaxRows > effectiveMaximum)
        {
            throw new ArgumentOutOfRangeException(nameof(query.MaxRows), $"MaxRows must be from 1 through {effectiveMaximum}.");
        }

        DbConnection connection = dbContext.Database.GetDbConnection();
        // This records whether this method opened the connection, which decides the close in the
        // finally block.
        bool closeConnection = connection.State != ConnectionState.Open;
        if (closeConnection)
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        }

        try
        {
            await using DbCommand command = CreateCommand(connection, query.Sql, query.Parameters);
            await using DbDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // Column names are read once from the reader and reused as keys for every row.
            string[] columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
            var rows = new List<IReadOnlyDictionary<string, object?>>();
            bool truncated = false;

            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Truncation is found by reading one row past the limit, so the rest of the result
                // is never read. For example, with MaxRows = 50 and 51 rows, the 51st read sets
                // truncated and stops. With exactly 50 rows, ReadAsync returns false and truncated
                // stays false.
                if (rows.Count >= query.MaxRows)
                {
                    truncated = true;
                    break;
                }

                // Keys ignore case, so two columns named "a" and "A" share one key, and the later
                // column's value overwrites the earlier.
                var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                for (int index = 0; index < columns.Length; index++)
                {
                    row[columns[index]] = await reader.IsDBNullAsync(index, cancellationToken).ConfigureAwait(false)
                        ? null
                        : reader.GetValue(index);
                }

                rows.Add(row);
            }

            return new ExtensionDatabaseResult
            {
                Columns = columns,
                Rows = rows,
                WasTruncated = truncated
            };
        }
        finally
        {
            // The connection is closed even when the command or the reader throws, but only if
            // this method opened it.
            if (closeConnection)
            {
                await connection.CloseAsync().ConfigureAwait(false);
            }
        }
    }

    public async Task<int> ExecuteAsync(ExtensionDatabaseCommand commandRequest, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(commandRequest);
        string tablePrefix = GetTablePrefix(commandRequest.ModuleId);
        ExtensionSqlSafety.ValidateModuleDatabaseSql(commandRequest.Sql, tablePrefix, allowWrites: true);

        DbConnection connection = dbContext.Database.GetDbConnection();
        bool closeConnection = connection.State != ConnectionState.Open;
        if (closeConnection)
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        }

        try
        {
            await using DbCommand command = CreateCommand(connection, commandRequest.Sql, commandRequest.Parameters);
            // This returns the provider's affected-row count. No row limit applies to commands.
            return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            if (closeConnection)
            {
                await connection.CloseAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// The checks run in order: the extension must be in the catalog, then declare a schema, then
    /// be Active. An inactive module with no schema therefore gets the schema message.
    /// </summary>
    private string GetTablePrefix(string moduleId)
    {
        if (!catalog.TryGet(moduleId, out ExtensionDescriptorSnapshot? descriptor))
        {
            throw new UnauthorizedAccessException($"Extension '{moduleId}' is not installed or could not be discovered.");
        }

        if (descriptor.Manifest?.Schema is null)
        {
            throw new UnauthorizedAccessException($"Extension '{moduleId}' does not declare a database schema.");
        }

        if (descriptor.Status != ExtensionLoadStatus.Active)
        {
            throw new UnauthorizedAccessException($"Extension '{moduleId}' database access is unavailable because its status is {descriptor.Status}: {descriptor.StatusDetail}");
        }

        // Manifest cannot be null here, because the Schema check above would have thrown.
        return descriptor.Manifest.Schema.TablePrefix;
    }

    private DbCommand CreateCommand(DbConnection connection, string sql, IReadOnlyDictionary<string, object?> parameters)
    {
        // The two name sets must be equal without regard to case. For example, SQL whose names are
        // {id} with supplied keys {id, name} throws, and so does a missing key.
        HashSet<string> commandParameterNames = ExtensionSqlSafety.GetParameterNames(sql).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var suppliedParameterNames = parameters.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!commandParameterNames.SetEquals(suppliedParameterNames))
        {
            throw new ArgumentException("The supplied database parameters do not exactly match the SQL command parameters.");
        }

        // The provider is treated as Oracle only if its name contains "Oracle". A null provider
        // name counts as not Oracle.
        bool usesOracleParameterMarkers = (dbContext.Database.ProviderName ?? string.Empty)
            .Contains("Oracle", StringComparison.OrdinalIgnoreCase);
        DbCommand command = connection.CreateCommand();
        // Only the SQL text is rewritten. Parameter names are added below exactly as the
        // dictionary keys give them.
        command.CommandText = usesOracleParameterMarkers ? ReplaceParameterPrefix(sql) : sql;
        // For example, a configured 0 becomes 1 second and 7200 becomes 3600.
        command.CommandTimeout = Math.Clamp(options.DatabaseCommandTimeoutSeconds, 1, 3600);

        foreach ((string name, object? value) in parameters)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            // Null values are sent as DBNull.Value so the provider receives a database null.
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        return command;
    }

    private static string ReplaceParameterPrefix(string sql) =>
        Regex.Replace(sql, @"@(?<name>[A-Za-z][A-Za-z0-9_]*)", ":${name}");
}
