using NorvaVel.Reports.Web.HostedServices.QueueTypes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace NorvaVel.Reports.Web.HostedServices;

/// <summary>
/// The single reader of BackgroundTaskQueue (emails and admin work): one item at a time.
/// </summary>
public sealed class QueuedHostedService(BackgroundTaskQueue taskQueue, IServiceScopeFactory scopeFactory, ILogger<QueuedHostedService> logger)
    : TaskQueueHostedService(taskQueue, scopeFactory, logger, () => 1);
