namespace NorvaVel.Reports.Extensibility;

/// <summary>
/// Read-only queries through the Connection Profile the administrator mapped to one of the
/// module's declared connections.
/// </summary>
public interface IExtensionConnectionQueryService
{
    Task<ExtensionQueryResult> QueryAsync(ExtensionQueryRequest request, CancellationToken cancellationToken = default);
}

public sealed class ExtensionQueryRequest
{
    public required string ModuleId { get; init; }
    public required string ConnectionName { get; init; }
    /// <summary>
    /// One SELECT or WITH statement; "{{name}}" placeholders take the escaped Parameters values.
    /// </summary>
    public required string SqlTemplate { get; init; }
    public IReadOnlyDictionary<string, object?> Parameters { get; init; } = new Dictionary<string, object?>();
    public required int MaxRows { get; init; }
    /// <summary>
    /// Set by background jobs; the connection must then allow background use.
    /// </summary>
    public bool IsBackgroundRequest { get; init; }
}

public sealed class ExtensionQueryResult
{
    public required IReadOnlyList<string> Columns { get; init; }
    public required IReadOnlyList<IReadOnlyDictionary<string, object?>> Rows { get; init; }
    public bool WasTruncated { get; init; }
}
