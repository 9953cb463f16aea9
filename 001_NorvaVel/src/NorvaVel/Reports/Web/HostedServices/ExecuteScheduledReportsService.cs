/*
 * Runs the due-schedule pass on a one-minute PeriodicTimer for the life of the host. Each pass
 * opens a new DI scope, so the scoped IReportSchedulesService is resolved fresh every time. The
 * disabled-host list is read from IOptionsMonitor.CurrentValue on every tick, so a reloaded
 * setting applies from the next pass.
 */
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models.Options;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace NorvaVel.Reports.Web.HostedServices;

/// <summary>
/// Once a minute, queues the schedules that are due (IReportSchedulesService.ExecuteScheduledReports
/// looks back one minute for recurring occurrences). Hosts named in SchedulerDisabledHosts
/// (semicolon-separated machine names, case-insensitive) skip the pass.
/// </summary>
public sealed class ExecuteScheduledReportsService : BackgroundService
{
    internal static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

    private readonly IServiceScopeFactory scopeFactory;
    private readonly IOptionsMonitor<ReportsConfigurationOptions> options;
    private readonly ILogger<ExecuteScheduledReportsService> logger;

    public ExecuteScheduledReportsService(IServiceScopeFactory scopeFactory, IOptionsMonitor<ReportsConfigurationOptions> options, ILogger<ExecuteScheduledReportsService> logger)
    {
        this.scopeFactory = scopeFactory;
        this.options = options;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using PeriodicTimer timer = new(Interval);
        // The do/while runs the first pass at start, not one minute later. When the host stops,
        // WaitForNextTickAsync throws OperationCanceledException, and that ends ExecuteAsync.
        do
        {
            if (!IsDisabledHost())
                ExecuteScheduledReports();
        }
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Example: "web1; WEB2;;" splits into [web1, WEB2], so a machine named Web2 skips the pass. A
    /// null or empty setting disables no host.
    /// </summary>
    private bool IsDisabledHost() => (options.CurrentValue.SchedulerDisabledHosts ?? "")
        .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Contains(Environment.MachineName, StringComparer.OrdinalIgnoreCase);

    private void ExecuteScheduledReports()
    {
        // Catching every exception means a failed pass is only logged and the timer keeps ticking.
        // Otherwise the throw would leave ExecuteAsync and end scheduling.
        try
        {
            using IServiceScope scope = scopeFactory.CreateScope();
            scope.ServiceProvider.GetRequiredService<IReportSchedulesService>().ExecuteScheduledReports();
        }
        catch (Exception ex)
        {
            logger.LogApplication(ex, "Error (ExecuteScheduledReportsService): " + ex.Message,
                new LogAction { ApplicationType = "Scheduler", ErrorType = "Error" });
        }
    }
}
