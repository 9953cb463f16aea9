/*
 * Watches a stored configuration revision and raises IConfigurationReloadSignal when it changes
 * between two checks. ExecuteAsync first records a baseline without notifying. It then waits one
 * interval minus a random jitter, and after that checks on each tick of a sixty-second
 * PeriodicTimer. Each check resolves IConfigurationService from a new DI scope that is disposed
 * afterwards, and lastRevision carries the previous value between the sequential checks.
 */
using NorvaVel.Reports.Core.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace NorvaVel.Reports.Web.HostedServices;

public sealed class ConfigurationRevisionPollingService : BackgroundService
{
    internal static readonly TimeSpan PollingInterval = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan MaximumInitialJitter = TimeSpan.FromSeconds(10);

    private readonly IServiceScopeFactory scopeFactory;
    private readonly IConfigurationReloadSignal reloadSignal;
    private readonly ILogger<ConfigurationRevisionPollingService> logger;
    /// <summary>
    /// Null until a check succeeds. While it is null or blank no change is reported, so the first
    /// value read only sets the baseline.
    /// </summary>
    private string? lastRevision;

    public ConfigurationRevisionPollingService(IServiceScopeFactory scopeFactory, IConfigurationReloadSignal reloadSignal, ILogger<ConfigurationRevisionPollingService> logger)
    {
        this.scopeFactory = scopeFactory;
        this.reloadSignal = reloadSignal;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The baseline read passes false, so starting the service never fires a reload.
        await RefreshRevisionAsync(false, stoppingToken).ConfigureAwait(false);

        // Spread the first check across application instances. PeriodicTimer does not
        // drift when a database check takes longer than the configured interval.
        TimeSpan initialJitter = TimeSpan.FromMilliseconds(Random.Shared.NextDouble() * MaximumInitialJitter.TotalMilliseconds);
        // The jitter falls between 0 and 10 seconds, so this delay is 50 to 60 seconds. For
        // example, a jitter of 4 s gives a first delay of 56 s.
        await Task.Delay(PollingInterval - initialJitter, stoppingToken).ConfigureAwait(false);
        await RefreshRevisionAsync(true, stoppingToken).ConfigureAwait(false);

        using PeriodicTimer timer = new(PollingInterval);
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
            await RefreshRevisionAsync(true, stoppingToken).ConfigureAwait(false);
    }

    private Task RefreshRevisionAsync(bool notifyOnChange, CancellationToken cancellationToken)
    {
        // This throws before the try block, so a cancellation reaches ExecuteAsync instead of
        // being logged as a warning.
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            using IServiceScope scope = scopeFactory.CreateScope();
            IConfigurationService configurationService = scope.ServiceProvider.GetRequiredService<IConfigurationService>();
            string? revision = configurationService.GetConfigurationRevision();
            // A blank revision is touched and read again, so later checks have a value to compare
            // against.
            if (string.IsNullOrWhiteSpace(revision))
            {
                configurationService.TouchConfigurationRevision();
                revision = configurationService.GetConfigurationRevision();
            }

            // The comparison is ordinal, so any textual difference, including letter case, counts
            // as a change.
            if (notifyOnChange && !string.IsNullOrWhiteSpace(lastRevision) && !string.Equals(lastRevision, revision, StringComparison.Ordinal))
            {
                reloadSignal.NotifyChanged();
                logger.LogInformation("Database configuration revision changed; runtime options were refreshed.");
            }
            lastRevision = revision;
        }
        catch (Exception exception)
        {
            // lastRevision is not updated on failure, so the next successful check compares
            // against the last value that was read.
            logger.LogWarning(exception, "Unable to check the database configuration revision. The last-known runtime settings remain active.");
        }

        return Task.CompletedTask;
    }
}
