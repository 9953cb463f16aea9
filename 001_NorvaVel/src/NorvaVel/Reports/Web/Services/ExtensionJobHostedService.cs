/*
 * Polls on a fixed delay. Each pass walks the active modules' manifest jobs in order. For each job
 * it opens a scope, rechecks registration and entitlement, finds the handler, takes the lease,
 * runs the handler under a timeout and records the outcome. Jobs are awaited one after another, so
 * a slow job delays the rest of the pass.
 */
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Extensibility;
using NorvaVel.Reports.Web.Extensions.CustomerModules;
using Microsoft.Extensions.Options;

namespace NorvaVel.Reports.Web.Services;

/// <summary>
/// Every Extensions:JobPollingSeconds, runs the due jobs that Active, entitled modules declare in
/// their manifests, while the registration is active. A job runs only on the server that wins its
/// lease in WRX_ExtensionJobState; jobs with no registered IExtensionJob are skipped.
/// </summary>
public sealed class ExtensionJobHostedService : BackgroundService
{
    private readonly IServiceScopeFactory scopeFactory;
    private readonly ExtensionCatalog catalog;
    private readonly ExtensionEntitlementSnapshotAccessor entitlements;
    private readonly IOptions<ExtensionHostOptions> options;
    private readonly ILogger<ExtensionJobHostedService> logger;
    /// <summary>
    /// The lease owner id is built once per service instance and reused, so CompleteAsync names the
    /// same owner that acquired the lease.
    /// </summary>
    private readonly string owner = $"{Environment.MachineName}:{Environment.ProcessId}:{Guid.NewGuid():N}";

    public ExtensionJobHostedService(
        IServiceScopeFactory scopeFactory,
        ExtensionCatalog catalog,
        ExtensionEntitlementSnapshotAccessor entitlements,
        IOptions<ExtensionHostOptions> options,
        ILogger<ExtensionJobHostedService> logger)
    {
        this.scopeFactory = scopeFactory;
        this.catalog = catalog;
        this.entitlements = entitlements;
        this.options = options;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The polling interval is read once at start. A value of 0 or less gives a one-second
        // delay.
        var polling = TimeSpan.FromSeconds(Math.Max(1, options.Value.JobPollingSeconds));
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await RunDueJobsAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
            {
                logger.LogError(exception, "Extension jobs could not be polled.");
            }
            try
            {
                // The delay follows each pass, so a 40 s pass with 60 s polling puts 100 s between
                // starts.
                await Task.Delay(polling, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private async Task RunDueJobsAsync(CancellationToken stoppingToken)
    {
        foreach (var module in catalog.GetAll().Where(static item => item.Status == ExtensionLoadStatus.Active && item.Manifest?.Jobs.Count > 0))
        {
            var manifest = module.Manifest!;
            foreach (var job in manifest.Jobs)
            {
                await using var scope = scopeFactory.CreateAsyncScope();
                var registration = scope.ServiceProvider.GetRequiredService<IRegistrationAuthorizationCache>();
                // This returns rather than breaks: with the registration inactive, no further
                // module or job runs in this pass.
                if (!registration.IsInitialized || !registration.IsActive)
                    return;
                // A break here leaves only this module's jobs; the next module is still tried. A
                // blank Entitlement falls back to the manifest Id. A malformed Version makes
                // Version.Parse throw, and ExecuteAsync's catch logs it and the pass ends.
                if (!entitlements.IsEntitled(string.IsNullOrWhiteSpace(manifest.Entitlement) ? manifest.Id : manifest.Entitlement,
                        Version.Parse(manifest.Version), DateTimeOffset.UtcNow, out _))
                    break;
                var handler = scope.ServiceProvider.GetServices<IExtensionJob>().FirstOrDefault(item =>
                    string.Equals(item.ModuleId, module.Id, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(item.JobId, job.Id, StringComparison.OrdinalIgnoreCase));
                if (handler is null)
                    continue;

                var store = scope.ServiceProvider.GetRequiredService<ExtensionJobStateStore>();
                var timeout = TimeSpan.FromMinutes(job.TimeoutMinutes);
                // A false result means this server does not run the job now.
                if (!await store.TryAcquireAsync(module.Id, job.Id, owner, DateTimeOffset.UtcNow, TimeSpan.FromMinutes(job.IntervalMinutes), timeout, runOnStartup: true, stoppingToken).ConfigureAwait(false))
                    continue;

                var activityId = Guid.NewGuid().ToString("N");
                using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                // The timeout cancels only the linked token given to the handler. Stopping the
                // host cancels it as well.
                cancellation.CancelAfter(timeout);
                ExtensionJobResult? result = null;
                string? error = null;
                try
                {
                    result = await handler.RunAsync(activityId, cancellation.Token).ConfigureAwait(false);
                }
                catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
                {
                    // A timeout is told apart from a failure by whether the linked source was
                    // cancelled. While the host is stopping, the exception is not caught and
                    // escapes without CompleteAsync.
                    error = cancellation.IsCancellationRequested ? $"The job did not finish within {job.TimeoutMinutes} minutes." : exception.GetBaseException().Message;
                    logger.LogError(exception, "Extension job {ModuleId}/{JobId} failed. Batch={ActivityId}", module.Id, job.Id, activityId);
                }
                // CancellationToken.None lets the outcome be written even after stopping begins.
                // Success means no error was captured.
                await store.CompleteAsync(module.Id, job.Id, owner, DateTimeOffset.UtcNow, error is null, error, result?.Message, result?.AffectedRows, CancellationToken.None).ConfigureAwait(false);
            }
        }
    }
}
