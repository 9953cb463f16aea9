namespace NorvaVel.Reports.Extensibility;

/// <summary>
/// SQL against the module's own tables (its schema table prefix) in the WebReports database.
/// Parameters are written "@name" in the SQL and supplied as "name" keys, exactly those used.
/// </summary>
public interface IExtensionDatabaseService
{
    Task<ExtensionDatabaseResult> QueryAsync(ExtensionDatabaseQuery query, CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs one INSERT, UPDATE, DELETE or MERGE and returns the affected row count.
    /// </summary>
    Task<int> ExecuteAsync(ExtensionDatabaseCommand command, CancellationToken cancellationToken = default);
}

public sealed class ExtensionDatabaseQuery
{
    public required string ModuleId { get; init; }
    public required string Sql { get; init; }
    public IReadOnlyDictionary<string, object?> Parameters { get; init; } = new Dictionary<string, object?>();
    public required int MaxRows { get; init; }
}

public sealed class ExtensionDatabaseCommand
{
    public required string ModuleId { get; init; }
    public required string Sql { get; init; }
    public IReadOnlyDictionary<string, object?> Parameters { get; init; } = new Dictionary<string, object?>();
}

public sealed class ExtensionDatabaseResult
{
    public required IReadOnlyList<string> Columns { get; init; }
    public required IReadOnlyList<IReadOnlyDictionary<string, object?>> Rows { get; init; }
    public bool WasTruncated { get; init; }
}
