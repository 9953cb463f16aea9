/*
 * Defines the request shapes for statistics history and activity queries, and the page returned
 * for activity. History requests filter by time window, host and instance, and activity requests
 * add paging, search and sorting.
 */
namespace NorvaVel.Reports.Web.Services;

public class StatisticsHistoryRequest {
    /// <summary>
    /// By default a request asks for live data rather than a fixed window.
    /// </summary>
    public bool IsLive { get; set; } = true;

    public DateTimeOffset? CenterUtc { get; set; }

    public DateTimeOffset? WindowStartUtc { get; set; }

    public DateTimeOffset? WindowEndUtc { get; set; }

    public string? Host { get; set; }

    public string? InstanceId { get; set; }
}

public sealed class StatisticsActivityRequest : StatisticsHistoryRequest {
    public int Skip { get; set; }

    /// <summary>
    /// The default page size is 100 items, sorted in descending order.
    /// </summary>
    public int Take { get; set; } = 100;

    public string? Search { get; set; }

    public string? SortField { get; set; }

    public bool SortDescending { get; set; } = true;
}

public sealed class StatisticsActivityPage {
    public IReadOnlyCollection<QueueItemSnapshot> Items { get; set; } = [];

    /// <summary>
    /// This is the count of all matching items, not just the ones in Items.
    /// </summary>
    public int TotalCount { get; set; }
}
