/*
 * Defines work-item status strings and a contract that tracks queue work by Guid. ConfigureQueue
 * sets a queue's capacity and worker limit, Register issues the identifier, and the Mark methods
 * record later transitions for that identifier. GetSnapshot returns the aggregate dashboard view.
 */
using NorvaVel.Reports.Core.Models;

namespace NorvaVel.Reports.Web.Services;

public static class QueueWorkItemStatuses
{
    public const string Waiting = "Waiting";
    public const string Running = "Running";
    public const string Completed = "Completed";
    public const string Failed = "Failed";
    public const string Interrupted = "Interrupted";
}

public interface IQueueMonitoringService
{
    void ConfigureQueue(string queueType, int capacity, int maximumParallelWorkers);
    Guid Register(QueueWorkItemMetadata metadata);
    void MarkEnqueued(Guid id);
    void MarkEnqueueFailed(Guid id);
    void MarkRunning(Guid id);
    /// <summary>
    /// When no result size is passed, resultDataBytes stays null.
    /// </summary>
    void MarkCompleted(Guid id, long? resultDataBytes = null);
    void MarkFailed(Guid id);
    QueueDashboardSnapshot GetSnapshot();
}
