/*
 * Validates customer extension log entries and forwards them to the application log, mapping area
 * and severity to fixed labels.
 */
using NorvaVel.Reports.Extensibility;

namespace NorvaVel.Reports.Web.Services;

public sealed class ExtensionLogService : IExtensionLogService
{
    private readonly ILogger<ExtensionLogService> logger;

    public ExtensionLogService(ILogger<ExtensionLogService> logger)
    {
        this.logger = logger;
    }

    public void Write(ExtensionLogEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentException.ThrowIfNullOrWhiteSpace(entry.ModuleId);
        ArgumentException.ThrowIfNullOrWhiteSpace(entry.Message);
        // Event ids below 1 are rejected, and the id is passed on as errorId.
        ArgumentOutOfRangeException.ThrowIfLessThan(entry.EventId, 1);

        // The batch segment is added only when ActivityId has text, giving for example "Customer
        // extension M1 | Batch=42 | msg".
        var activity = string.IsNullOrWhiteSpace(entry.ActivityId) ? string.Empty : $" | Batch={entry.ActivityId}";
        // Any severity outside Success, Warning and Error is logged as Info, and any area other
        // than Background is logged as WebReports.
        logger.LogApplication(
            $"Customer extension {entry.ModuleId}{activity} | {entry.Message}",
            entry.Area == ExtensionLogArea.Background ? "Background" : "WebReports",
            entry.Severity switch
            {
                ExtensionLogSeverity.Success => "Success",
                ExtensionLogSeverity.Warning => "Warning",
                ExtensionLogSeverity.Error => "Error",
                _ => "Info"
            },
            entry.UserId,
            errorId: entry.EventId);
    }
}
