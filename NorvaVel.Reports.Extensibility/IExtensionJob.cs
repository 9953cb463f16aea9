namespace NorvaVel.Reports.Extensibility;

/// <summary>
/// Runs one job the module's manifest declares (jobs[].id). The module registers it in
/// ConfigureServices (e.g. services.AddScoped&lt;IExtensionJob, MyJob&gt;()); the host runs it in a
/// scope of its own on the declared interval, under a lease held for the declared timeout, and
/// cancels the token when the timeout ends. Connection queries of a job set IsBackgroundRequest.
/// </summary>
public interface IExtensionJob
{
    string ModuleId { get; }
    string JobId { get; }

    /// <param name="activityId">Identifies this run; pass it as ExtensionLogEntry.ActivityId.</param>
    Task<ExtensionJobResult> RunAsync(string activityId, CancellationToken cancellationToken);
}

public sealed record ExtensionJobResult(string? Message = null, int? AffectedRows = null);
