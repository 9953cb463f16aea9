using NorvaVel.Reports.Core.Models.Options;
using NorvaVel.Reports.Web.HostedServices.QueueTypes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace NorvaVel.Reports.Web.HostedServices;

/// <summary>
/// Drains QueueDownloadTaskQueue (queued and download report runs), running up to
/// QueueDownloadReportsParallelThreads of them at once.
/// </summary>
public sealed class QueueDownloadHostedService(QueueDownloadTaskQueue taskQueue, IServiceScopeFactory scopeFactory, ILogger<QueueDownloadHostedService> logger, IOptionsMonitor<ReportsConfigurationOptions> options)
    : TaskQueueHostedService(taskQueue, scopeFactory, logger, () => options.CurrentValue.QueueDownloadReportsParallelThreads);
