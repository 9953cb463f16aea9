/*
 * Builds the statistics dashboard from stored process samples and report activity rows, with the
 * current process's live snapshot layered on top. A snapshot request goes through these steps in
 * order: find the retained time range, choose the chart window, resolve the host and process
 * scope, and load samples by instance and millisecond key so live samples replace stored ones. It
 * then downsamples to a point budget, resets and recounts finished work from activity rows, and
 * adds a cached, bucketed peak timeline for the whole retention range. The activity list applies
 * the same window and scope and pages the result. Cleanup deletes expired rows in batches. The
 * value "*" stands for all hosts or all processes.
 */
using NorvaVel.Reports.Core.Models.Options;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Database.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using System.Linq.Expressions;

namespace NorvaVel.Reports.Web.Services;

/// <summary>
/// Reads through the injected database context and memory cache. The only mutable state on the
/// instance is the change tracker that CleanupAsync uses and clears.
/// </summary>
public sealed class StatisticsHistoryService : IStatisticsHistoryService
{
    /// <summary>
    /// Chart window width used when a request has no usable start/end pair. It is also the fallback
    /// for availableStart when no data exists (now minus 30 minutes).
    /// </summary>
    internal static readonly TimeSpan DefaultWindowWidth = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Wildcard host value, compared with ordinal equality. When selected, process options are
    /// empty, the selected instance is null and no process snapshot is built.
    /// </summary>
    public const string AllHosts = "*";
    /// <summary>
    /// Wildcard instance value. It turns on per-bucket aggregation across instances and is written
    /// as the InstanceId of aggregated samples.
    /// </summary>
    public const string AllProcesses = "*";

    // Point budgets that bound each chart response.
    private const int MaximumChartPoints = 1000;
    /// <summary>
    /// Point budget for the retention peak timeline, shared by Downsample and
    /// CalculateTimelineBucketSeconds so the reported bucket width matches the bucketing.
    /// </summary>
    private const int MaximumTimelinePoints = 600;
    /// <summary>
    /// Rows loaded and deleted per SaveChanges round trip in CleanupAsync.
    /// </summary>
    private const int CleanupBatchSize = 1000;

    /// <summary>
    /// Queried with AsNoTracking for reads. CleanupAsync loads tracked rows and clears the tracker
    /// after each batch.
    /// </summary>
    private readonly WebReportsDatabaseContext database;
    /// <summary>
    /// Holds downsampled retention timelines keyed by scope, retention days and sampling interval.
    /// </summary>
    private readonly IMemoryCache cache;
    private readonly ILogger<StatisticsHistoryService> logger;
    /// <summary>
    /// Read once from the options snapshot, so the values stay fixed for the lifetime of this
    /// instance.
    /// </summary>
    private readonly ReportsConfigurationOptions options;
    /// <summary>
    /// Host name, instance id and process id of the running process. They decide when live data
    /// belongs to the selected scope.
    /// </summary>
    private readonly StatisticsInstanceIdentity identity;
    /// <summary>
    /// Every notion of "now" in the service comes from this provider, including the cleanup cutoff.
    /// </summary>
    private readonly TimeProvider timeProvider;

    public StatisticsHistoryService(
        WebReportsDatabaseContext database,
        IMemoryCache cache,
        ILogger<StatisticsHistoryService> logger,
        IOptionsSnapshot<ReportsConfigurationOptions> options,
        StatisticsInstanceIdentity identity,
        TimeProvider timeProvider)
    {
        this.database = database;
        this.cache = cache;
        this.logger = logger;
        this.options = options.Value;
        this.identity = identity;
        this.timeProvider = timeProvider;
    }

    /// <summary>
    /// Assembles one dashboard snapshot. The window and scope are resolved before any data loads,
    /// because every later query and merge filters by them. Item rows are left empty here and
    /// served by GetActivitiesAsync.
    /// </summary>
    public async Task<QueueDashboardSnapshot> GetSnapshotAsync(
        StatisticsHistoryRequest request,
        QueueDashboardSnapshot liveSnapshot,
        CancellationToken cancellationToken)
    {
        // A null request or live snapshot is treated as an empty one, so a call with no live data
        // works from stored rows alone.
        request ??= new StatisticsHistoryRequest();
        liveSnapshot ??= new QueueDashboardSnapshot();

        var now = timeProvider.GetUtcNow();
        // The shared normalizer decides the usable day count. The cutoff is that many days before
        // now.
        var retentionDays = ReportsConfigurationOptions.NormalizeStatisticsRetentionDays(options.StatisticsRetentionDays);
        var retentionCutoff = now.AddDays(-retentionDays);
        var windowWidth = DefaultWindowWidth;

        // Projecting to DateTime? makes MinAsync return null when no row qualifies, instead of
        // throwing on an empty sequence.
        var earliestSample = await database.StatisticsProcessSamples.AsNoTracking()
            .Where(sample => sample.SampledAtUtc >= retentionCutoff.UtcDateTime)
            .Select(sample => (DateTime?)sample.SampledAtUtc)
            .MinAsync(cancellationToken);
        // Filters on the latest known timestamp (finished, else started, else submitted), the same
        // expression CleanupAsync deletes by, but takes the minimum SubmittedAtUtc. An activity
        // submitted before the cutoff that finished after it can therefore yield a start before
        // the cutoff, which the clamp below corrects.
        var earliestActivity = await database.StatisticsReportActivities.AsNoTracking()
            .Where(activity => (activity.FinishedAtUtc ?? activity.StartedAtUtc ?? activity.SubmittedAtUtc) >= retentionCutoff.UtcDateTime)
            .Select(activity => (DateTime?)activity.SubmittedAtUtc)
            .MinAsync(cancellationToken);
        // Takes the earliest of the stored sample, the stored activity and the live history.
        // Database values are stored without a kind and are relabelled as UTC. Example: sample
        // 08:10, activity 08:05, no live history gives 08:05. With no candidates, the start is now
        // minus 30 minutes.
        var availableStart = new[]
        {
            earliestSample.HasValue ? new DateTimeOffset(DateTime.SpecifyKind(earliestSample.Value, DateTimeKind.Utc)) : (DateTimeOffset?)null,
            earliestActivity.HasValue ? new DateTimeOffset(DateTime.SpecifyKind(earliestActivity.Value, DateTimeKind.Utc)) : (DateTimeOffset?)null,
            liveSnapshot.PerformanceHistory?.Min(sample => (DateTimeOffset?)sample.SampledAtUtc),
        }
        .Where(value => value.HasValue)
        .Select(value => value!.Value)
        .DefaultIfEmpty(now.Subtract(windowWidth))
        .Min();
        // Clamping here keeps RetentionStartUtc, the timeline query range and the window bounds
        // from reaching before the cutoff.
        if (availableStart < retentionCutoff)
        {
            // Keep the retention range anchored to the configured cutoff.
            availableStart = retentionCutoff;
        }
        var (windowStart, windowEnd) = CalculateRangeWindow(
            request.IsLive,
            request.WindowStartUtc,
            request.WindowEndUtc,
            request.CenterUtc,
            availableStart,
            now,
            windowWidth);
        // A blank host selects the current host. Any other text is used as given, including "*".
        var selectedHost = string.IsNullOrWhiteSpace(request.Host) ? identity.HostName : request.Host;
        // Stored hosts come back sorted. The current host is put first when it has no stored rows
        // yet, so it can always be chosen.
        var hosts = await GetAvailableHostsAsync(retentionCutoff.UtcDateTime, cancellationToken);
        if (!hosts.Contains(identity.HostName, StringComparer.OrdinalIgnoreCase))
        {
            hosts.Insert(0, identity.HostName);
        }

        // For all hosts, no process list is built. AddCurrentProcessOption also returns early in
        // that case.
        var processes = selectedHost == AllHosts
            ? new List<StatisticsProcessOptionSnapshot>()
            : await GetProcessesAsync(selectedHost, retentionCutoff.UtcDateTime, cancellationToken);
        AddCurrentProcessOption(processes, liveSnapshot, selectedHost);
        // Returns null for all hosts, and "*" when the requested instance is absent or not in the
        // option list.
        var selectedInstanceId = SelectInstance(request.InstanceId, selectedHost, processes);

        // Samples are keyed by instance and millisecond, so a live sample with the same key
        // replaces the stored copy.
        var samples = await LoadSamplesAsync(selectedHost, selectedInstanceId, windowStart, windowEnd, cancellationToken);
        MergeLiveSamples(samples, liveSnapshot, selectedHost, selectedInstanceId, windowStart, windowEnd);
        // The dashboard polling period serves as the sampling interval. It sets the minimum
        // aggregate bucket, the matching tolerance for finished work and the raw bucket width.
        var samplingInterval = TimeSpan.FromSeconds(ReportsConfigurationOptions.NormalizeQueueDashboardPollingSeconds(options.QueueDashboardPollingSeconds));
        // Either wildcard means several instances can share a timestamp, so their values must be
        // combined per bucket.
        var chartAggregationRequired = selectedHost == AllHosts || selectedInstanceId == AllProcesses;
        // Uses the sample count before downsampling. This makes the same "within budget and not
        // aggregated" decision that Downsample makes.
        var performanceBucketSeconds = CalculateBucketSeconds(
            windowStart,
            windowEnd,
            chartAggregationRequired,
            samplingInterval,
            samples.Count,
            MaximumChartPoints);
        // Cloning matters when Downsample returns its input objects unchanged. Without it, the
        // counter reset below would also reset the objects held in the live snapshot's history.
        var chartSamples = Downsample(
            samples.Values,
            windowStart,
            windowEnd,
            chartAggregationRequired,
            selectedHost != AllHosts,
            samplingInterval,
            MaximumChartPoints)
            .Select(CloneSample)
            .ToList();
        // Finished-work counters are rebuilt from activity rows rather than trusted from samples.
        // Stored and live finished activities are merged by Id, so a live item overrides its
        // stored row.
        var activities = await LoadFinishedActivitiesAsync(selectedHost, selectedInstanceId, windowStart, windowEnd, cancellationToken);
        MergeLiveFinishedActivities(activities, liveSnapshot, selectedHost, selectedInstanceId, windowStart, windowEnd);
        ApplyFinishedActivityCounts(chartSamples, activities.Values, samplingInterval);
        IReadOnlyCollection<QueuePerformanceSampleSnapshot> retentionHistory;
        // The peak timeline is optional. Any failure other than cancellation is logged, and the
        // snapshot is returned with an empty timeline. Cancellation is rethrown so the request
        // still aborts.
        try
        {
            retentionHistory = await GetRetentionHistoryAsync(
                selectedHost,
                selectedInstanceId,
                availableStart,
                now,
                samplingInterval,
                cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "Retained Statistics peaks are unavailable. Continuing without the peak timeline.");
            retentionHistory = Array.Empty<QueuePerformanceSampleSnapshot>();
        }
        // Bucket width reported for the timeline over the whole retained range, from
        // availableStart to now.
        var retentionBucketSeconds = CalculateTimelineBucketSeconds(
            availableStart,
            now,
            chartAggregationRequired,
            samplingInterval,
            retentionHistory.Count);
        // The last chart point supplies current waiting and active counts. Live capacity figures
        // are used only in live mode when the scope covers the current host.
        var latest = chartSamples.LastOrDefault();
        var liveQueues = request.IsLive && (selectedHost == AllHosts || selectedHost.Equals(identity.HostName, StringComparison.OrdinalIgnoreCase))
            ? liveSnapshot.Queues ?? Array.Empty<QueueSummarySnapshot>()
            : Array.Empty<QueueSummarySnapshot>();
        var queues = BuildSummaries(chartSamples, latest, liveQueues);
        // No single process exists for all hosts, so Process stays null there.
        var process = selectedHost == AllHosts ? null : BuildProcessSnapshot(chartSamples, liveSnapshot, selectedInstanceId, request.IsLive);

        return new QueueDashboardSnapshot
        {
            GeneratedAtUtc = now,
            Items = Array.Empty<QueueItemSnapshot>(),
            Queues = queues,
            Process = process,
            PerformanceHistory = chartSamples,
            RetentionHistory = retentionHistory,
            PerformanceBucketSeconds = performanceBucketSeconds,
            RetentionBucketSeconds = retentionBucketSeconds,
            WindowStartUtc = windowStart,
            WindowEndUtc = windowEnd,
            RetentionStartUtc = availableStart,
            RetentionEndUtc = now,
            IsLive = request.IsLive,
            SelectedHost = selectedHost,
            SelectedInstanceId = selectedInstanceId,
            ProcessSelectionRequired = selectedHost == AllHosts,
            AvailableHosts = hosts,
            AvailableProcesses = processes,
        };
    }

    /// <summary>
    /// Returns one page of activities that overlap the chosen window in the chosen scope. Stored
    /// rows are merged with live items, filtered by search text, sorted and then paged.
    /// </summary>
    public async Task<StatisticsActivityPage> GetActivitiesAsync(
        StatisticsActivityRequest request,
        QueueDashboardSnapshot liveSnapshot,
        CancellationToken cancellationToken)
    {
        request ??= new StatisticsActivityRequest();
        liveSnapshot ??= new QueueDashboardSnapshot();
        var now = timeProvider.GetUtcNow();
        // The retention cutoff itself is the available start. No data query is made for an earlier
        // bound, unlike GetSnapshotAsync.
        var retentionStart = now.AddDays(-ReportsConfigurationOptions.NormalizeStatisticsRetentionDays(options.StatisticsRetentionDays));
        var (windowStart, windowEnd) = CalculateRangeWindow(
            request.IsLive,
            request.WindowStartUtc,
            request.WindowEndUtc,
            request.CenterUtc,
            retentionStart,
            now,
            DefaultWindowWidth);
        // Same host defaulting as the snapshot. The instance filter below applies only when a
        // concrete host is chosen.
        var selectedHost = string.IsNullOrWhiteSpace(request.Host) ? identity.HostName : request.Host;
        var start = windowStart.UtcDateTime;
        var end = windowEnd.UtcDateTime;

        // Bound activity history by the chart window.
        var query = database.StatisticsReportActivities.AsNoTracking()
            .Where(activity => activity.SubmittedAtUtc <= end &&
                (!activity.FinishedAtUtc.HasValue || activity.FinishedAtUtc.Value >= start));
        if (selectedHost != AllHosts)
        {
            query = query.Where(activity => activity.HostName == selectedHost);
            if (!string.IsNullOrWhiteSpace(request.InstanceId) && request.InstanceId != AllProcesses)
            {
                query = query.Where(activity => activity.InstanceId == request.InstanceId);
            }
        }
        // At most 50000 rows are loaded. TotalCount and paging then work on the loaded rows plus
        // live items.
        var rows = await query.Take(50000).ToListAsync(cancellationToken);
        // Last sample time per instance within retention. ConvertActivity uses it to judge whether
        // a waiting or running row's process is still reporting.
        var latestSamples = await database.StatisticsProcessSamples.AsNoTracking()
            .Where(sample => sample.SampledAtUtc >= retentionStart.UtcDateTime)
            .GroupBy(sample => sample.InstanceId)
            .Select(group => new { InstanceId = group.Key, LastSampleAtUtc = group.Max(sample => sample.SampledAtUtc) })
            .ToDictionaryAsync(sample => sample.InstanceId, sample => sample.LastSampleAtUtc, cancellationToken);
        // Staleness is twice the polling period, but never under 120 seconds. Example: a 5 s poll
        // gives 120 s, and a 90 s poll gives 180 s.
        var staleThreshold = TimeSpan.FromSeconds(Math.Max(120, ReportsConfigurationOptions.NormalizeQueueDashboardPollingSeconds(options.QueueDashboardPollingSeconds) * 2));
        // Keyed by activity Id, so a live item with the same Id replaces the stored row below.
        var itemsById = rows.Select(activity => ConvertActivity(activity, latestSamples, now, staleThreshold))
            .ToDictionary(item => item.Id, item => item);

        // Merge live activity only when the current process lies within the selected scope.
        if (selectedHost == AllHosts ||
            (selectedHost.Equals(identity.HostName, StringComparison.OrdinalIgnoreCase) &&
                (string.IsNullOrWhiteSpace(request.InstanceId) || request.InstanceId == AllProcesses || request.InstanceId == identity.InstanceId)))
        {
            foreach (var item in liveSnapshot.Items ?? Array.Empty<QueueItemSnapshot>())
            {
                // Include items submitted before the window ends that did not
                // finish before it starts.
                if (item.SubmittedAtUtc > windowEnd)
                {
                    continue;
                }
                if (item.FinishedAtUtc.HasValue && item.FinishedAtUtc.Value < windowStart)
                {
                    continue;
                }
                // Live state wins over the stored row because it is newer.
                itemsById[item.Id] = item;
            }
        }

        IEnumerable<QueueItemSnapshot> items = itemsById.Values;
        // Case-insensitive substring match on trimmed text across the listed text fields. Null
        // fields never match.
        if (!string.IsNullOrWhiteSpace(request.Search))
        {
            var search = request.Search.Trim();
            items = items.Where(item =>
                Contains(item.ReportName, search) ||
                Contains(item.ReportDescription, search) ||
                Contains(item.ConnectionName, search) ||
                Contains(item.UserName, search) ||
                Contains(item.Action, search) ||
                Contains(item.QueueType, search) ||
                Contains(item.Status, search));
        }
        items = Sort(items, request.SortField, request.SortDescending);
        // The count is taken after filtering and before paging, so it reflects every matching
        // item.
        var totalCount = items.Count();
        // Page size is clamped to 25..250, so Take 0 gives 25 and Take 1000 gives 250. A negative
        // Skip is treated as 0.
        var page = Math.Clamp(request.Take, 25, 250);

        return new StatisticsActivityPage
        {
            TotalCount = totalCount,
            Items = items.Skip(Math.Max(0, request.Skip))
                .Take(page)
                .ToArray(),
        };
    }

    /// <summary>
    /// Deletes expired samples, then expired activities, oldest first, in batches of
    /// CleanupBatchSize. Each loop ends when a query returns no rows or cancellation is observed
    /// between batches. A cancelled query or save throws instead.
    /// </summary>
    public async Task CleanupAsync(int retentionDays, CancellationToken cancellationToken)
    {
        // The day count is normalized the same way as for reads, so reads and deletes agree on the
        // cutoff.
        var cutoff = timeProvider.GetUtcNow()
            .AddDays(-ReportsConfigurationOptions.NormalizeStatisticsRetentionDays(retentionDays))
            .UtcDateTime;
        while (!cancellationToken.IsCancellationRequested)
        {
            var oldSamples = await database.StatisticsProcessSamples
                .Where(sample => sample.SampledAtUtc < cutoff)
                .OrderBy(sample => sample.SampledAtUtc)
                .Take(CleanupBatchSize)
                .ToListAsync(cancellationToken);
            if (oldSamples.Count == 0)
            {
                break;
            }
            database.StatisticsProcessSamples.RemoveRange(oldSamples);
            await database.SaveChangesAsync(cancellationToken);
            // Clearing after each save stops the change tracker from holding every deleted entity
            // across batches.
            database.ChangeTracker.Clear();
        }
        while (!cancellationToken.IsCancellationRequested)
        {
            var oldActivities = await database.StatisticsReportActivities
                .Where(activity => (activity.FinishedAtUtc ?? activity.StartedAtUtc ?? activity.SubmittedAtUtc) < cutoff)
                .OrderBy(activity => activity.SubmittedAtUtc)
                .Take(CleanupBatchSize)
                .ToListAsync(cancellationToken);
            if (oldActivities.Count == 0)
            {
                break;
            }
            database.StatisticsReportActivities.RemoveRange(oldActivities);
            await database.SaveChangesAsync(cancellationToken);
            database.ChangeTracker.Clear();
        }
    }

    /// <summary>
    /// Loads stored samples with inclusive bounds. The instance filter applies only under a
    /// concrete host and a concrete instance. Rows are keyed by SampleKey.
    /// </summary>
    private async Task<Dictionary<string, QueuePerformanceSampleSnapshot>> LoadSamplesAsync(
        string host,
        string instanceId,
        DateTimeOffset start,
        DateTimeOffset end,
        CancellationToken cancellationToken)
    {
        var query = database.StatisticsProcessSamples.AsNoTracking()
            .Where(sample => sample.SampledAtUtc >= start.UtcDateTime && sample.SampledAtUtc <= end.UtcDateTime);
        if (host != AllHosts)
        {
            query = query.Where(sample => sample.HostName == host);
            if (!string.IsNullOrWhiteSpace(instanceId) && instanceId != AllProcesses)
            {
                query = query.Where(sample => sample.InstanceId == instanceId);
            }
        }

        var rows = await query.ToListAsync(cancellationToken);
        return rows.ToDictionary(sample => SampleKey(sample.InstanceId, sample.SampledAtUtc), ConvertSample, StringComparer.Ordinal);
    }

    /// <summary>
    /// Adds or replaces live samples within the window when the scope covers the current host. The
    /// live sample objects themselves are stamped with missing instance, host and process id from
    /// the identity.
    /// </summary>
    private void MergeLiveSamples(
        IDictionary<string, QueuePerformanceSampleSnapshot> samples,
        QueueDashboardSnapshot liveSnapshot,
        string host,
        string instanceId,
        DateTimeOffset start,
        DateTimeOffset end)
    {
        if (host != AllHosts && !host.Equals(identity.HostName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        foreach (var sample in liveSnapshot.PerformanceHistory ?? Array.Empty<QueuePerformanceSampleSnapshot>())
        {
            if (sample.SampledAtUtc < start || sample.SampledAtUtc > end)
            {
                continue;
            }
            var sampleInstanceId = sample.InstanceId ?? identity.InstanceId;
            // Under all hosts, every live sample is taken. Under the current host, a concrete
            // instance filter drops samples from other instances.
            if (host != AllHosts && !string.IsNullOrWhiteSpace(instanceId) && instanceId != AllProcesses && sampleInstanceId != instanceId)
            {
                continue;
            }
            sample.InstanceId = sampleInstanceId;
            sample.HostName ??= identity.HostName;
            sample.ProcessId = sample.ProcessId == 0 ? identity.ProcessId : sample.ProcessId;
            samples[SampleKey(sampleInstanceId, sample.SampledAtUtc.UtcDateTime)] = sample;
        }
    }

    /// <summary>
    /// Loads finished Completed or Failed activities by finish time. The Id column is text, so rows
    /// whose Id does not parse as a Guid are skipped.
    /// </summary>
    private async Task<Dictionary<Guid, QueueItemSnapshot>> LoadFinishedActivitiesAsync(
        string host,
        string instanceId,
        DateTimeOffset start,
        DateTimeOffset end,
        CancellationToken cancellationToken)
    {
        var query = database.StatisticsReportActivities.AsNoTracking()
            // Count only work that finished within the presented range.
            // Long-running work must not be credited to an older bucket by its
            // submission timestamp.
            .Where(activity => activity.FinishedAtUtc.HasValue && activity.FinishedAtUtc.Value >= start.UtcDateTime && activity.FinishedAtUtc.Value <= end.UtcDateTime &&
                (activity.Status == "Completed" || activity.Status == "Failed"));
        if (host != AllHosts)
        {
            query = query.Where(activity => activity.HostName == host);
            if (!string.IsNullOrWhiteSpace(instanceId) && instanceId != AllProcesses)
            {
                query = query.Where(activity => activity.InstanceId == instanceId);
            }
        }
        var rows = await query
            .Select(activity => new { activity.Id, activity.QueueType, activity.Status, activity.FinishedAtUtc })
            .ToListAsync(cancellationToken);
        var activities = new Dictionary<Guid, QueueItemSnapshot>();
        foreach (var row in rows)
        {
            if (!Guid.TryParse(row.Id, out var id))
            {
                continue;
            }
            activities[id] = new QueueItemSnapshot
            {
                Id = id,
                QueueType = row.QueueType,
                Status = row.Status,
                FinishedAtUtc = row.FinishedAtUtc.HasValue ? AsUtc(row.FinishedAtUtc.Value) : null,
            };
        }
        return activities;
    }

    /// <summary>
    /// Adds live finished items only when the selected scope contains the current instance. A later
    /// item with the same Id overwrites an earlier one.
    /// </summary>
    private void MergeLiveFinishedActivities(
        IDictionary<Guid, QueueItemSnapshot> activities,
        QueueDashboardSnapshot liveSnapshot,
        string host,
        string instanceId,
        DateTimeOffset start,
        DateTimeOffset end)
    {
        if (host != AllHosts && !host.Equals(identity.HostName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        if (host != AllHosts && !string.IsNullOrWhiteSpace(instanceId) && instanceId != AllProcesses && instanceId != identity.InstanceId)
        {
            return;
        }
        foreach (var activity in liveSnapshot.Items ?? Array.Empty<QueueItemSnapshot>())
        {
            if (!activity.FinishedAtUtc.HasValue || activity.FinishedAtUtc.Value < start || activity.FinishedAtUtc.Value > end)
            {
                continue;
            }
            if (activity.Status != "Completed" && activity.Status != "Failed")
            {
                continue;
            }
            activities[activity.Id] = activity;
        }
    }

    /// <summary>
    /// Builds the peak timeline for the whole retention range. The cache key has no start or end,
    /// so a cached timeline is reused until it expires, even as now moves on.
    /// </summary>
    private async Task<IReadOnlyCollection<QueuePerformanceSampleSnapshot>> GetRetentionHistoryAsync(
        string host,
        string instanceId,
        DateTimeOffset start,
        DateTimeOffset end,
        TimeSpan samplingInterval,
        CancellationToken cancellationToken)
    {
        const char keySeparator = '|';
        var cacheKey = string.Join(
            keySeparator,
            "statistics-retention-peaks",
            host ?? string.Empty,
            instanceId ?? string.Empty,
            options.StatisticsRetentionDays,
            samplingInterval.TotalSeconds);
        if (cache.TryGetValue<IReadOnlyCollection<QueuePerformanceSampleSnapshot>>(cacheKey, out var cachedHistory))
        {
            // Returns clones, so callers that change the samples never touch the cached array.
            return cachedHistory!.Select(CloneSample).ToArray();
        }

        // Loads every sample in the retained range before reducing it to MaximumTimelinePoints.
        // Live samples are not merged into this timeline.
        var rows = await LoadSamplesAsync(host, instanceId, start, end, cancellationToken);
        var retained = rows.Values.Select(CloneSample).ToList();
        var activities = await LoadFinishedActivitiesAsync(host, instanceId, start, end, cancellationToken);
        // Use the same finished-work reconciler as normal ranges.
        ApplyFinishedActivityCounts(retained, activities.Values, samplingInterval);
        var boundedHistory = Downsample(
            retained,
            start,
            end,
            aggregateInstances: host == AllHosts || instanceId == AllProcesses,
            includeProcessMetrics: host != AllHosts,
            aggregationInterval: samplingInterval,
            maximumPoints: MaximumTimelinePoints)
            .Select(CloneSample)
            .ToArray();
        cache.Set(
            cacheKey,
            boundedHistory,
            new MemoryCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(Math.Max(30, samplingInterval.TotalSeconds)),
            });
        return boundedHistory.Select(CloneSample).ToArray();
    }

    /// <summary>
    /// Rebuilds the finished and failed counters in place on the given list, so the caller's list
    /// receives both the counts and any added samples. Each activity is matched to its nearest
    /// sample by time. Example with a 5 s interval and samples at 10:00:00 and 10:00:05: a finish
    /// at 10:00:03 counts on 10:00:05, the closer one. A finish at 10:00:20 is 15 s from any
    /// sample, so a new sample carrying only counters is added at 10:00:20. On equal distance, the
    /// earlier list entry wins.
    /// </summary>
    internal static void ApplyFinishedActivityCounts(
        IList<QueuePerformanceSampleSnapshot> history,
        IEnumerable<QueueItemSnapshot> activities,
        TimeSpan samplingInterval)
    {
        // Reset finished-work counters so reloading cannot accumulate counts
        // from both the stored value and the finished activity.
        foreach (var sample in history)
        {
            sample.QueueDownloadCompleted = 0;
            sample.InteractiveCompleted = 0;
            sample.SchedulerCompleted = 0;
            sample.Failed = 0;
            sample.QueueDownloadFailed = 0;
            sample.InteractiveFailed = 0;
            sample.SchedulerFailed = 0;
        }

        // The same activity can appear more than once. Count only its latest
        // finished state, in finish order.
        var finishedActivities = activities
            .Where(activity => activity.Id != Guid.Empty && activity.FinishedAtUtc.HasValue)
            .GroupBy(activity => activity.Id)
            .Select(group => group.OrderByDescending(activity => activity.FinishedAtUtc).First())
            .OrderBy(activity => activity.FinishedAtUtc)
            .ToArray();

        foreach (var activity in finishedActivities)
        {
            // Pair the activity with the nearest sample, or add a sample when none
            // lies within one sampling interval.
            var finishedAt = activity.FinishedAtUtc!.Value;
            // The search includes samples appended earlier in this loop, so later nearby finishes
            // can share a completion-only sample.
            var sample = history
                .OrderBy(sample => Math.Abs((sample.SampledAtUtc - finishedAt).Ticks))
                .FirstOrDefault();
            // With a zero or negative interval, 30 seconds is used as the matching tolerance.
            var tolerance = samplingInterval > TimeSpan.Zero ? samplingInterval : TimeSpan.FromSeconds(30);
            if (sample is null || Math.Abs((sample.SampledAtUtc - finishedAt).Ticks) > tolerance.Ticks)
            {
                sample = new QueuePerformanceSampleSnapshot { SampledAtUtc = finishedAt };
                history.Add(sample);
            }

            // Keep queue-specific counters so the chart shows download, scheduler,
            // and interactive work independently.
            if (activity.Status == "Completed")
            {
                if (activity.QueueType == "InMemory")
                {
                    sample.QueueDownloadCompleted++;
                }
                else if (activity.QueueType == "Interactive")
                {
                    sample.InteractiveCompleted++;
                }
                else if (activity.QueueType == "Scheduler")
                {
                    sample.SchedulerCompleted++;
                }
            }
            else if (activity.Status == "Failed")
            {
                // The total failure count rises for every failed activity, even when its queue
                // type matches none of the per-queue counters.
                sample.Failed++;
                if (activity.QueueType == "InMemory")
                {
                    sample.QueueDownloadFailed++;
                }
                else if (activity.QueueType == "Interactive")
                {
                    sample.InteractiveFailed++;
                }
                else if (activity.QueueType == "Scheduler")
                {
                    sample.SchedulerFailed++;
                }
            }
        }

        // Sorts in place with Clear and Add so the caller's list instance keeps the new order.
        if (history.Count > 1)
        {
            // Keep history chronologically ordered after appending completion-only samples.
            var originalHistory = history.OrderBy(sample => sample.SampledAtUtc).ToArray();
            history.Clear();
            foreach (var sample in originalHistory)
            {
                history.Add(sample);
            }
        }
    }

    /// <summary>
    /// Reduces samples to at most maximumPoints equal-width buckets starting at start. Gauges take
    /// the peak per bucket, per-instance peaks are summed when aggregating, and finished and failed
    /// counts are summed. Example: 30 minutes with 1000 points and a 5 s interval while
    /// aggregating. 1.8 s per bucket is below the 5 s minimum, so buckets are 5 s and 360 of them
    /// exist.
    /// </summary>
    internal static IReadOnlyCollection<QueuePerformanceSampleSnapshot> Downsample(
        IEnumerable<QueuePerformanceSampleSnapshot> source,
        DateTimeOffset start,
        DateTimeOffset end,
        bool aggregateInstances,
        bool includeProcessMetrics = true,
        TimeSpan? aggregationInterval = null,
        int maximumPoints = MaximumChartPoints)
    {
        var samples = source.OrderBy(sample => sample.SampledAtUtc).ToArray();
        if (samples.Length == 0)
        {
            return Array.Empty<QueuePerformanceSampleSnapshot>();
        }
        maximumPoints = Math.Max(1, maximumPoints);
        // A single-instance set within budget is returned as the sorted array of the original
        // objects, without bucketing.
        if (!aggregateInstances && samples.Length <= maximumPoints)
        {
            return samples;
        }

        // Equal-width buckets preserve the peak of each slot.
        var rangeTicks = Math.Max(1, (end - start).Ticks);
        var minimumBucketTicks = aggregateInstances
            ? Math.Max(1L, (aggregationInterval ?? TimeSpan.FromSeconds(30)).Ticks)
            : 1L;
        var bucketTicks = Math.Max(minimumBucketTicks, (long)Math.Ceiling((double)rangeTicks / maximumPoints));
        // Samples before start fall into bucket 0 and samples past end into the last bucket,
        // because of the clamps in the grouping key.
        var bucketCount = Math.Max(1, (int)Math.Min(maximumPoints, Math.Ceiling((double)rangeTicks / bucketTicks)));

        return samples
            .GroupBy(sample => Math.Min(
                bucketCount - 1,
                Math.Max(0, (sample.SampledAtUtc - start).Ticks / bucketTicks)))
            .OrderBy(group => group.Key)
            .Select(group =>
            {
                // Values keep time order inside each bucket, so Last is the newest sample and
                // supplies identity fields.
                var values = group.ToArray();
                return new QueuePerformanceSampleSnapshot
                {
                    InstanceId = aggregateInstances ? AllProcesses : values.Last().InstanceId,
                    HostName = includeProcessMetrics ? values.Last().HostName : AllHosts,
                    ProcessId = aggregateInstances ? 0 : values.Last().ProcessId,
                    // Keep the highest observed value per process; aggregates
                    // sum the per-process peaks.
                    WorkingSetBytes = includeProcessMetrics
                        ? (aggregateInstances ? NullableSum(values.GroupBy(value => value.InstanceId).Select(instance => NullableMax(instance.Select(value => value.WorkingSetBytes)))) : NullableMax(values.Select(value => value.WorkingSetBytes)))
                        : null,
                    CpuPercent = includeProcessMetrics
                        ? ((aggregateInstances
                            ? NullableSum(values.GroupBy(value => value.InstanceId).Select(instance => NullableMax(instance.Select(value => value.CpuPercent))))
                            : NullableMax(values.Select(value => value.CpuPercent))) is { } cpu
                            ? Math.Min(100, cpu)
                            : null)
                        : null,
                    InMemoryWaiting = AggregateQueueCounter(value => value.InMemoryWaiting),
                    InMemoryActive = AggregateQueueCounter(value => value.InMemoryActive),
                    SchedulerWaiting = AggregateQueueCounter(value => value.SchedulerWaiting),
                    SchedulerActive = AggregateQueueCounter(value => value.SchedulerActive),
                    InteractiveActive = AggregateQueueCounter(value => value.InteractiveActive),
                    QueueDownloadCompleted = values.Sum(value => value.QueueDownloadCompleted),
                    InteractiveCompleted = values.Sum(value => value.InteractiveCompleted),
                    SchedulerCompleted = values.Sum(value => value.SchedulerCompleted),
                    Failed = values.Sum(value => value.Failed),
                    QueueDownloadFailed = values.Sum(value => value.QueueDownloadFailed),
                    InteractiveFailed = values.Sum(value => value.InteractiveFailed),
                    SchedulerFailed = values.Sum(value => value.SchedulerFailed),
                    // Use the start of each bucket as its timestamp.
                    SampledAtUtc = start.AddTicks(group.Key * bucketTicks),
                };
                // Gauge counters take each instance's peak in the bucket and sum those peaks when
                // aggregating. Otherwise the bucket maximum is used.
                int AggregateQueueCounter(Func<QueuePerformanceSampleSnapshot, int> selector)
                    // Aggregation sums each instance's highest counter in the bucket.
                    => aggregateInstances ? values.GroupBy(value => value.InstanceId).Sum(instance => instance.Max(selector)) : values.Max(selector);
            })
            .ToArray();
    }

    /// <summary>
    /// Reports the timeline bucket width in seconds. A non-aggregated timeline with under 600
    /// points uses the raw interval. Otherwise the width is the whole range divided by 600, rounded
    /// up and never below the raw interval. Example: 7 days is 604800 s, divided by 600 gives 1008
    /// s.
    /// </summary>
    internal static double CalculateTimelineBucketSeconds(
        DateTimeOffset start,
        DateTimeOffset end,
        bool aggregateInstances,
        TimeSpan samplingInterval,
        int returnedPointCount)
    {
        // Keep raw resolution for small single-process ranges. Only a downsampled
        // or aggregated timeline uses the MaximumTimelinePoints bucket policy.
        var rawInterval = Math.Max(1, samplingInterval.TotalSeconds);
        if (!aggregateInstances && returnedPointCount < MaximumTimelinePoints)
        {
            return rawInterval;
        }
        var totalSeconds = Math.Max(1, (end - start).TotalSeconds);
        return Math.Max(rawInterval, Math.Ceiling(totalSeconds / MaximumTimelinePoints));
    }

    /// <summary>
    /// Reports the chart bucket width. Example: a 30-minute aggregated range over 1000 points gives
    /// 1.8 s, rounded up to 2 s, then raised to a raw interval of 5 s.
    /// </summary>
    internal static double CalculateBucketSeconds(
        DateTimeOffset start,
        DateTimeOffset end,
        bool aggregateInstances,
        TimeSpan samplingInterval,
        int sourcePointCount,
        int maximumPoints)
    {
        var rawInterval = Math.Max(1, samplingInterval.TotalSeconds);
        maximumPoints = Math.Max(1, maximumPoints);
        if (!aggregateInstances && sourcePointCount <= maximumPoints)
        {
            return rawInterval;
        }
        var totalSeconds = Math.Max(1, (end - start).TotalSeconds);
        return Math.Max(rawInterval, Math.Ceiling(totalSeconds / maximumPoints));
    }

    /// <summary>
    /// Produces the three queue summaries in a fixed order. Waiting and active come from the latest
    /// chart point, and completed and failed are summed over the chart. Interactive waiting is
    /// always 0. Worker and capacity figures come from the matching live queue, or 0 when none
    /// matches.
    /// </summary>
    private static IReadOnlyCollection<QueueSummarySnapshot> BuildSummaries(
        IReadOnlyCollection<QueuePerformanceSampleSnapshot> history,
        QueuePerformanceSampleSnapshot? latest,
        IReadOnlyCollection<QueueSummarySnapshot> liveQueues)
    {
        QueueSummarySnapshot Make(string queueType, int waiting, int active, Func<QueuePerformanceSampleSnapshot, int> completed, Func<QueuePerformanceSampleSnapshot, int> failed)
        {
            var live = liveQueues.FirstOrDefault(queue => queue.QueueType == queueType);
            return new QueueSummarySnapshot
            {
                QueueType = queueType,
                Waiting = waiting,
                Active = active,
                MaximumParallelWorkers = live?.MaximumParallelWorkers ?? 0,
                Capacity = live?.Capacity ?? 0,
                Completed = history.Sum(completed),
                Failed = history.Sum(failed),
            };
        }

        return new[]
        {
            Make("InMemory", latest?.InMemoryWaiting ?? 0, latest?.InMemoryActive ?? 0, sample => sample.QueueDownloadCompleted, sample => sample.QueueDownloadFailed),
            Make("Interactive", 0, latest?.InteractiveActive ?? 0, sample => sample.InteractiveCompleted, sample => sample.InteractiveFailed),
            Make("Scheduler", latest?.SchedulerWaiting ?? 0, latest?.SchedulerActive ?? 0, sample => sample.SchedulerCompleted, sample => sample.SchedulerFailed),
        };
    }

    /// <summary>
    /// In live mode with the current instance selected, the live process telemetry is returned as
    /// is. Otherwise the telemetry is built from the last chart point. When that point aggregates
    /// processes, its process id is 0 and its values are summed peaks.
    /// </summary>
    private ProcessTelemetrySnapshot? BuildProcessSnapshot(
        IReadOnlyCollection<QueuePerformanceSampleSnapshot> history,
        QueueDashboardSnapshot liveSnapshot,
        string selectedInstanceId,
        bool isLive)
    {
        if (isLive && selectedInstanceId == identity.InstanceId && liveSnapshot.Process is not null)
        {
            return liveSnapshot.Process;
        }
        var latest = history.LastOrDefault();
        // Available memory is known only for the live host, so it is copied only when the latest
        // point's host matches the live process host.
        var availableMemory = latest is not null && liveSnapshot.Process is not null &&
            string.Equals(latest.HostName, liveSnapshot.Process.HostName, StringComparison.OrdinalIgnoreCase)
            ? liveSnapshot.Process.TotalAvailableMemoryBytes
            : null;
        return latest is null
            ? null
            : new ProcessTelemetrySnapshot
            {
                HostName = latest.HostName,
                ProcessId = latest.ProcessId,
                WorkingSetBytes = latest.WorkingSetBytes,
                TotalAvailableMemoryBytes = availableMemory,
                CpuPercent = latest.CpuPercent,
                CpuStatus = latest.CpuPercent.HasValue ? "Available" : "Unavailable",
                SampledAtUtc = latest.SampledAtUtc,
            };
    }

    /// <summary>
    /// Lists hosts seen in samples or in activities submitted since the cutoff. Blank names are
    /// dropped, and names differing only in case are merged before sorting.
    /// </summary>
    private async Task<List<string>> GetAvailableHostsAsync(DateTime cutoff, CancellationToken cancellationToken)
    {
        var sampleHosts = await database.StatisticsProcessSamples.AsNoTracking()
            .Where(sample => sample.SampledAtUtc >= cutoff)
            .Select(sample => sample.HostName)
            .Distinct()
            .ToListAsync(cancellationToken);
        var activityHosts = await database.StatisticsReportActivities.AsNoTracking()
            .Where(activity => activity.SubmittedAtUtc >= cutoff)
            .Select(activity => activity.HostName)
            .Distinct()
            .ToListAsync(cancellationToken);
        return sampleHosts.Concat(activityHosts)
            .Where(host => !string.IsNullOrWhiteSpace(host))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(host => host)
            .ToList();
    }

    /// <summary>
    /// Lists one option per instance, host and process id combination on the host since the cutoff,
    /// most recently sampled first.
    /// </summary>
    private async Task<List<StatisticsProcessOptionSnapshot>> GetProcessesAsync(
        string host,
        DateTime cutoff,
        CancellationToken cancellationToken)
    {
        var processes = await database.StatisticsProcessSamples.AsNoTracking()
            .Where(sample => sample.HostName == host && sample.SampledAtUtc >= cutoff)
            .GroupBy(sample => new { sample.InstanceId, sample.HostName, sample.ProcessId })
            .Select(group => new
            {
                group.Key.InstanceId,
                group.Key.HostName,
                group.Key.ProcessId,
                FirstSampledAtUtc = group.Min(sample => sample.SampledAtUtc),
                LastSampledAtUtc = group.Max(sample => sample.SampledAtUtc),
            })
            .OrderByDescending(process => process.LastSampledAtUtc)
            .ToListAsync(cancellationToken);
        return processes.Select(process => new StatisticsProcessOptionSnapshot
        {
            InstanceId = process.InstanceId,
            HostName = process.HostName,
            ProcessId = process.ProcessId,
            FirstSampledAtUtc = AsUtc(process.FirstSampledAtUtc),
            LastSampledAtUtc = AsUtc(process.LastSampledAtUtc),
        }).ToList();
    }

    /// <summary>
    /// Makes sure the running process appears among the options when its host is selected. An
    /// existing entry is marked current and refreshed. Otherwise a new entry is inserted at the
    /// top, timed by the live sample or now.
    /// </summary>
    private void AddCurrentProcessOption(
        IList<StatisticsProcessOptionSnapshot> processes,
        QueueDashboardSnapshot liveSnapshot,
        string selectedHost)
    {
        if (selectedHost == AllHosts || !selectedHost.Equals(identity.HostName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        var observedAt = liveSnapshot.Process?.SampledAtUtc ?? timeProvider.GetUtcNow();
        var current = processes.FirstOrDefault(process => process.InstanceId == identity.InstanceId);
        if (current is not null)
        {
            current.IsCurrent = true;
            current.LastSampledAtUtc = observedAt;
            return;
        }
        processes.Insert(0, new StatisticsProcessOptionSnapshot
        {
            InstanceId = identity.InstanceId,
            HostName = identity.HostName,
            ProcessId = identity.ProcessId,
            FirstSampledAtUtc = observedAt,
            LastSampledAtUtc = observedAt,
            IsCurrent = true,
        });
    }

    /// <summary>
    /// Resolves the instance filter. Example: requesting "abc" when only "def" is listed returns
    /// "*". A blank request also returns "*".
    /// </summary>
    internal static string SelectInstance(
        string? requested,
        string selectedHost,
        IReadOnlyCollection<StatisticsProcessOptionSnapshot> processes)
    {
        if (selectedHost == AllHosts)
        {
            // Returns null for all hosts. Every consumer checks the host for "*" before using the
            // instance.
            return null!;
        }
        // All Processes overrides any requested process. Multi-host mode keeps
        // process selection cleared.
        if (requested == AllProcesses)
        {
            return AllProcesses;
        }
        return !string.IsNullOrWhiteSpace(requested) && processes.Any(process => process.InstanceId == requested)
            ? requested!
            : AllProcesses;
    }

    /// <summary>
    /// In live mode the window is the last width of time ending at availableEnd. Otherwise it is
    /// centred on center, or, with no center, placed to end at availableEnd. Example: width 30 min
    /// and end 12:00 give a midpoint of 11:45 and a window of 11:30–12:00. availableStart is not
    /// used.
    /// </summary>
    internal static (DateTimeOffset Start, DateTimeOffset End) CalculateWindow(
        bool isLive,
        DateTimeOffset? center,
        DateTimeOffset availableStart,
        DateTimeOffset availableEnd,
        TimeSpan width)
    {
        if (isLive)
        {
            return (availableEnd.Subtract(width), availableEnd);
        }
        var midpoint = center ?? availableEnd.Subtract(TimeSpan.FromTicks(width.Ticks / 2));
        var start = midpoint.Subtract(TimeSpan.FromTicks(width.Ticks / 2));
        return (start, start.Add(width));
    }

    /// <summary>
    /// Turns request fields into a window inside the available range. In order: fix an inverted
    /// range, take width from a valid explicit pair, cap width at the span, then apply live mode,
    /// the explicit pair, or the centred fallback.
    /// </summary>
    internal static (DateTimeOffset Start, DateTimeOffset End) CalculateRangeWindow(
        bool isLive,
        DateTimeOffset? requestedStart,
        DateTimeOffset? requestedEnd,
        DateTimeOffset? legacyCenter,
        DateTimeOffset availableStart,
        DateTimeOffset availableEnd,
        TimeSpan defaultWidth)
    {
        if (availableEnd < availableStart)
        {
            availableStart = availableEnd;
        }
        var availableSpan = availableEnd - availableStart;
        var width = defaultWidth > TimeSpan.Zero ? defaultWidth : DefaultWindowWidth;
        if (requestedStart.HasValue && requestedEnd.HasValue && requestedEnd.Value > requestedStart.Value)
        {
            width = requestedEnd.Value - requestedStart.Value;
        }
        // A zero span leaves the width unchanged. The live branch can then return a window
        // starting before availableStart.
        if (availableSpan > TimeSpan.Zero && width > availableSpan)
        {
            // Never make the window wider than the retained history.
            width = availableSpan;
        }
        if (isLive)
        {
            return (availableEnd.Subtract(width), availableEnd);
        }
        // Example: available 08:00–12:00 and requested 07:00–09:00 return 08:00–09:00. A request
        // lying wholly outside the range falls through to the centred window.
        if (requestedStart.HasValue && requestedEnd.HasValue && requestedEnd.Value > requestedStart.Value)
        {
            // Honor an explicit absolute selection, clamped to the available
            // retention period.
            var requestedFrom = requestedStart.Value < availableStart ? availableStart : requestedStart.Value;
            var requestedTo = requestedEnd.Value > availableEnd ? availableEnd : requestedEnd.Value;
            if (requestedTo > requestedFrom)
            {
                return (requestedFrom, requestedTo);
            }
        }

        var (start, end) = CalculateWindow(false, legacyCenter, availableStart, availableEnd, width);
        var from = start < availableStart ? availableStart : start;
        var to = end > availableEnd ? availableEnd : end;
        // When clamping leaves nothing, the whole available range is returned. Example: available
        // 08:00–12:00 with center 06:00 and width 30 min gives 05:45–06:15, clamped to from 08:00
        // and to 06:15, so 08:00–12:00 is used.
        return to <= from ? (availableStart, availableEnd) : (from, to);
    }
    /// <summary>
    /// Maps a stored entity to a snapshot. Its timestamp is relabelled as UTC without conversion.
    /// </summary>
    private static QueuePerformanceSampleSnapshot ConvertSample(StatisticsProcessSample sample) => new()
    {
        InstanceId = sample.InstanceId,
        HostName = sample.HostName,
        ProcessId = sample.ProcessId,
        SampledAtUtc = AsUtc(sample.SampledAtUtc),
        WorkingSetBytes = sample.WorkingSetBytes,
        CpuPercent = sample.CpuPercent,
        InMemoryWaiting = sample.InMemoryWaiting,
        InMemoryActive = sample.InMemoryActive,
        SchedulerWaiting = sample.SchedulerWaiting,
        SchedulerActive = sample.SchedulerActive,
        InteractiveActive = sample.InteractiveActive,
        QueueDownloadCompleted = sample.QueueDownloadCompleted,
        InteractiveCompleted = sample.InteractiveCompleted,
        SchedulerCompleted = sample.SchedulerCompleted,
        Failed = sample.Failed,
        QueueDownloadFailed = sample.QueueDownloadFailed,
        InteractiveFailed = sample.InteractiveFailed,
        SchedulerFailed = sample.SchedulerFailed,
    };

    /// <summary>
    /// Field-by-field copy, so counter resets and caching act on new objects, not on live or cached
    /// ones.
    /// </summary>
    private static QueuePerformanceSampleSnapshot CloneSample(QueuePerformanceSampleSnapshot sample) => new()
    {
        InstanceId = sample.InstanceId,
        HostName = sample.HostName,
        ProcessId = sample.ProcessId,
        SampledAtUtc = sample.SampledAtUtc,
        WorkingSetBytes = sample.WorkingSetBytes,
        CpuPercent = sample.CpuPercent,
        InMemoryWaiting = sample.InMemoryWaiting,
        InMemoryActive = sample.InMemoryActive,
        SchedulerWaiting = sample.SchedulerWaiting,
        SchedulerActive = sample.SchedulerActive,
        InteractiveActive = sample.InteractiveActive,
        QueueDownloadCompleted = sample.QueueDownloadCompleted,
        InteractiveCompleted = sample.InteractiveCompleted,
        SchedulerCompleted = sample.SchedulerCompleted,
        Failed = sample.Failed,
        QueueDownloadFailed = sample.QueueDownloadFailed,
        InteractiveFailed = sample.InteractiveFailed,
        SchedulerFailed = sample.SchedulerFailed,
    };

    /// <summary>
    /// Converts a stored activity. A Waiting or Running row is shown as Interrupted when its
    /// instance has no sample within retention, or its last sample is older than the threshold.
    /// Example: threshold 120 s and last sample 3 minutes ago. An Id that does not parse becomes
    /// Guid.Empty.
    /// </summary>
    private static QueueItemSnapshot ConvertActivity(
        StatisticsReportActivity activity,
        IReadOnlyDictionary<string, DateTime> latestSamples,
        DateTimeOffset now,
        TimeSpan staleThreshold)
    {
        var status = activity.Status;
        if ((status == "Waiting" || status == "Running") &&
            (!latestSamples.TryGetValue(activity.InstanceId, out var lastSample) || now - AsUtc(lastSample) > staleThreshold))
        {
            status = "Interrupted";
        }
        return new QueueItemSnapshot
        {
            Id = Guid.TryParse(activity.Id, out var id) ? id : Guid.Empty,
            ReportName = activity.ReportName,
            ReportDescription = activity.ReportDescription,
            ConnectionName = activity.ConnectionName,
            UserId = activity.UserId,
            UserName = activity.UserName,
            QueueType = activity.QueueType,
            Action = activity.Action,
            Status = status,
            SubmittedAtUtc = AsUtc(activity.SubmittedAtUtc),
            StartedAtUtc = activity.StartedAtUtc.HasValue ? AsUtc(activity.StartedAtUtc.Value) : null,
            FinishedAtUtc = activity.FinishedAtUtc.HasValue ? AsUtc(activity.FinishedAtUtc.Value) : null,
            HostName = activity.HostName,
            ProcessId = activity.ProcessId,
            MaximumWorkingSetBytes = activity.MaximumWorkingSetBytes,
            MaximumCpuPercent = activity.MaximumCpuPercent,
            ResultDataBytes = activity.ResultDataBytes,
        };
    }

    /// <summary>
    /// A named field is matched case-insensitively. An unknown name gives every item a null key, so
    /// the stable sort keeps the incoming order. With no field, Running comes first, then Waiting,
    /// then the rest, each newest first by finish, start or submit time.
    /// </summary>
    private static IEnumerable<QueueItemSnapshot> Sort(IEnumerable<QueueItemSnapshot> source, string? field, bool descending)
    {
        if (!string.IsNullOrWhiteSpace(field))
        {
            var comparer = ObjectComparer.Instance;
            Func<QueueItemSnapshot, object?> selector = field.ToLowerInvariant() switch
            {
                "reportname" => item => item.ReportName,
                "reportdescription" => item => item.ReportDescription,
                "connectionname" => item => item.ConnectionName,
                "username" => item => item.UserName,
                "action" => item => item.Action,
                "queuetype" => item => item.QueueType,
                "status" => item => item.Status,
                "processid" => item => item.ProcessId,
                "submittedatutc" => item => item.SubmittedAtUtc,
                "startedatutc" => item => item.StartedAtUtc,
                "finishedatutc" => item => item.FinishedAtUtc,
                "maximumworkingsetbytes" => item => item.MaximumWorkingSetBytes,
                "maximumcpupercent" => item => item.MaximumCpuPercent,
                "resultdatabytes" => item => item.ResultDataBytes,
                _ => item => null,
            };
            return descending ? source.OrderByDescending(selector, comparer) : source.OrderBy(selector, comparer);
        }
        return source
            .OrderBy(item => item.Status == "Running" ? 0 : item.Status == "Waiting" ? 1 : 2)
            .ThenByDescending(item => item.FinishedAtUtc ?? item.StartedAtUtc ?? item.SubmittedAtUtc);
    }

    /// <summary>
    /// Null values never match.
    /// </summary>
    private static bool Contains(string? value, string search) =>
        value?.Contains(search, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Builds a dictionary key from a sampler instance and its sample time
    /// truncated to whole milliseconds.
    /// </summary>
    /// <param name="instanceId">The sampler instance identifier.</param>
    /// <param name="sampledAtUtc">The sample time, interpreted as UTC.</param>
    /// <returns>A stable key for in-memory dictionaries.</returns>
    internal static string SampleKey(string instanceId, DateTime sampledAtUtc)
    {
        const long millisecondTicks = 10_000;
        // Unspecified kinds are taken as UTC and local times are converted. Truncating to whole
        // milliseconds lets stored and live copies of one sample share a key. Example: ticks
        // 638000000000012345 become 638000000000010000.
        var ticks = (sampledAtUtc.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(sampledAtUtc, DateTimeKind.Utc)
            : sampledAtUtc).ToUniversalTime().Ticks;
        var normalizedTicks = ticks - (ticks % millisecondTicks);
        return $"{instanceId}|{normalizedTicks}";
    }

    /// <summary>
    /// Nulls sort first. Values without IComparable compare by their string form, ignoring case.
    /// </summary>
    private sealed class ObjectComparer : IComparer<object?>
    {
        public int Compare(object? x, object? y)
        {
            if (ReferenceEquals(x, y))
            {
                return 0;
            }
            if (x is null)
            {
                return -1;
            }
            if (y is null)
            {
                return 1;
            }
            if (x is not IComparable comparable)
            {
                return string.Compare(x.ToString(), y.ToString(), StringComparison.OrdinalIgnoreCase);
            }
            return comparable.CompareTo(y);
        }
        public static ObjectComparer Instance { get; } = new();
    }

    /// <summary>
    /// Returns null when no value exists instead of 0, so "no data" stays distinguishable from a
    /// zero reading.
    /// </summary>
    private static double? NullableMax(IEnumerable<double?> values)
    {
        var existing = values.Where(value => value.HasValue).Select(value => value!.Value);
        return existing.Any() ? existing.Max() : null;
    }

    private static long? NullableMax(IEnumerable<long?> values)
    {
        var existing = values.Where(value => value.HasValue).Select(value => value!.Value);
        return existing.Any() ? existing.Max() : null;
    }

    /// <summary>
    /// Null when every input is null. Otherwise the sum of the present values only.
    /// </summary>
    private static long? NullableSum(IEnumerable<long?> values)
    {
        var existing = values.Where(value => value.HasValue).Select(value => value!.Value);
        return existing.Any() ? existing.Sum() : null;
    }

    private static double? NullableSum(IEnumerable<double?> values)
    {
        var existing = values.Where(value => value.HasValue).Select(value => value!.Value);
        return existing.Any() ? existing.Sum() : null;
    }

    /// <summary>
    /// Relabels the kind as UTC without shifting the clock value, giving a zero offset.
    /// </summary>
    private static DateTimeOffset AsUtc(DateTime value) => new(DateTime.SpecifyKind(value, DateTimeKind.Utc));
}
