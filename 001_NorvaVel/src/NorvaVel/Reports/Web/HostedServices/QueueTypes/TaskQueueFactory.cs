/*
 * Maps a queue name to the matching concrete queue resolved from the service provider. The names
 * are the class names, and any other name throws ArgumentException. Each call resolves again, so
 * the instance's lifetime follows its registration.
 */
using System;

using NorvaVel.Reports.Core.Interfaces;

namespace NorvaVel.Reports.Web.HostedServices.QueueTypes;

public class TaskQueueFactory(IServiceProvider serviceProvider) : ITaskQueueFactory
{
    public IBackgroundTaskQueue GetTaskQueue(string serviceName)
    {
        return serviceName switch
        {
            "BackgroundTaskQueue"    => (IBackgroundTaskQueue)serviceProvider.GetService(typeof(BackgroundTaskQueue))!,
            "SchedulerTaskQueue"     => (IBackgroundTaskQueue)serviceProvider.GetService(typeof(SchedulerTaskQueue))!,
            "QueueDownloadTaskQueue" => (IBackgroundTaskQueue)serviceProvider.GetService(typeof(QueueDownloadTaskQueue))!,
            _ => throw new ArgumentException("serviceName")
        };
    }
}
