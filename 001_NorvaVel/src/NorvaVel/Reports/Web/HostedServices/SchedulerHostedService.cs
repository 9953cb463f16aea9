using NorvaVel.Reports.Core.Models.Options;
using NorvaVel.Reports.Web.HostedServices.QueueTypes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace NorvaVel.Reports.Web.HostedServices;

/// <summary>
/// Drains SchedulerTaskQueue (scheduled report runs), running up to SchedulerParallelThreads of
/// them at once.
/// </summary>
public sealed class SchedulerHostedService(SchedulerTaskQueue taskQueue, IServiceScopeFactory scopeFactory, ILogger<SchedulerHostedService> logger, IOptionsMonitor<ReportsConfigurationOptions> options)
    : TaskQueueHostedService(taskQueue, scopeFactory, logger, () => options.CurrentValue.SchedulerParallelThreads);
