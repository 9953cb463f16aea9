/*
 * Runs a background loop that asks QueueMonitoringService to capture a performance sample, then
 * waits the normalized dashboard polling interval before capturing again. Each wait is linked to
 * both the host stopping token and the current interval-change token. When options change,
 * SignalIntervalChanged swaps in a new token source and cancels the old one, so a wait in progress
 * ends early and the next pass uses the new interval. Only cancellation caused by shutdown ends
 * the loop.
 */
using NorvaVel.Reports.Core.Models.Options;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace NorvaVel.Reports.Web.Services;

/// <summary>
/// Collects queue performance samples on an independent background loop.
/// </summary>
public sealed class QueuePerformanceSamplingHostedService : BackgroundService {
    private readonly QueueMonitoringService queueMonitoringService;
    private readonly ILogger<QueuePerformanceSamplingHostedService> logger;
    private readonly IOptionsMonitor<ReportsConfigurationOptions> options;
    private readonly object intervalChangeSyncRoot = new();
    /// <summary>
    /// This is replaced on every options change and is read or swapped only under
    /// intervalChangeSyncRoot.
    /// </summary>
    private CancellationTokenSource intervalChanged = new();

    public QueuePerformanceSamplingHostedService(
        QueueMonitoringService queueMonitoringService,
        ILogger<QueuePerformanceSamplingHostedService> logger,
        IOptionsMonitor<ReportsConfigurationOptions> options) {
        this.queueMonitoringService = queueMonitoringService;
        this.logger = logger;
        this.options = options;
        // Any options change signals the loop, not only a change to the polling seconds.
        options.OnChange((_, _) => SignalIntervalChanged());
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken) {
        try {
            while (!stoppingToken.IsCancellationRequested) {
                Capture();
                var delay = TimeSpan.FromSeconds(ReportsConfigurationOptions.NormalizeQueueDashboardPollingSeconds(
                    options?.CurrentValue?.QueueDashboardPollingSeconds ?? ReportsConfigurationOptions.DefaultQueueDashboardPollingSeconds));
                // The change token is fetched on each iteration, so every wait links to the newest
                // source.
                using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                    stoppingToken,
                    GetIntervalChangeToken());
                try {
                    await Task.Delay(delay, linkedCancellation.Token).ConfigureAwait(false);
                } catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested) {
                    // The configured interval changed. Restart the wait immediately.
                }
            }
        } catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) {
            // Host shutdown requested.
        }
    }

    /// <summary>
    /// Failures, including a failure to log, are swallowed so that one bad sample never stops the
    /// loop.
    /// </summary>
    private void Capture() {
        try {
            queueMonitoringService.CapturePerformanceSample();
        } catch (Exception exception) {
            try {
                logger.LogWarning(
                    exception,
                    "Queue performance sampling failed. Report execution will continue.");
            } catch {
                // Telemetry work is best-effort and must never destabilize the web process.
            }
        }
    }

    private CancellationToken GetIntervalChangeToken() {
        lock (intervalChangeSyncRoot) return intervalChanged.Token;
    }

    /// <summary>
    /// The swap happens under the lock, and cancel and dispose happen outside it. A waiter linked
    /// to the old token wakes up, and later waits link to the new one.
    /// </summary>
    private void SignalIntervalChanged() {
        CancellationTokenSource previous;
        lock (intervalChangeSyncRoot) {
            previous = intervalChanged;
            intervalChanged = new CancellationTokenSource();
        }

        previous.Cancel();
        previous.Dispose();
    }

    public override void Dispose() {
        lock (intervalChangeSyncRoot) intervalChanged.Dispose();
        base.Dispose();
    }
}
