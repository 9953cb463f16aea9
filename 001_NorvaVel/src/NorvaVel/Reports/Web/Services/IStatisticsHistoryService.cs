/*
 * Declares asynchronous history queries that each take the caller's live dashboard snapshot with
 * the request, plus a cleanup call that takes a retention period in days.
 */
namespace NorvaVel.Reports.Web.Services;

public interface IStatisticsHistoryService
{
    Task<QueueDashboardSnapshot> GetSnapshotAsync(StatisticsHistoryRequest request, QueueDashboardSnapshot liveSnapshot, CancellationToken cancellationToken);
    Task<StatisticsActivityPage> GetActivitiesAsync(StatisticsActivityRequest request, QueueDashboardSnapshot liveSnapshot, CancellationToken cancellationToken);
    Task CleanupAsync(int retentionDays, CancellationToken cancellationToken);
}
