/*
 * Declares a buffer for activity and sample records. Producers queue records, and a consumer waits
 * with a timeout, drains up to a maximum count, and can hand a batch back through Requeue.
 */
namespace NorvaVel.Reports.Web.Services;

public interface IStatisticsPersistenceBuffer
{
    int Count { get; }
    void TryQueueActivity(QueueItemSnapshot item);
    void TryQueueSample(QueuePerformanceSampleSnapshot sample);
    ValueTask<bool> WaitForWorkAsync(TimeSpan timeout, CancellationToken cancellationToken);
    StatisticsPersistenceBatch Drain(int maximumRecords);
    void Requeue(StatisticsPersistenceBatch batch);
}
