/*
 * Module code builds an ExtensionLogEntry, tagged with an area and a severity, and passes it to
 * IExtensionLogService.Write.
 */
namespace NorvaVel.Reports.Extensibility;

/// <summary>
/// Writes an entry to the WebReports application log.
/// </summary>
public interface IExtensionLogService
{
    void Write(ExtensionLogEntry entry);
}

public sealed class ExtensionLogEntry
{
    public required string ModuleId { get; init; }
    public required string Message { get; init; }
    /// <summary>
    /// At least 1.
    /// </summary>
    public required int EventId { get; init; }
    /// <summary>
    /// A job passes the activityId its RunAsync received here.
    /// </summary>
    public string? ActivityId { get; init; }
    /// <summary>
    /// When left unset, Area is WebReports and Severity is Info, the first members of their enums.
    /// </summary>
    public ExtensionLogArea Area { get; init; }
    public ExtensionLogSeverity Severity { get; init; }
    public string? UserId { get; init; }
}

public enum ExtensionLogArea
{
    WebReports,
    Background
}

public enum ExtensionLogSeverity
{
    Info,
    Success,
    Warning,
    Error
}
