/*
 * Tracks report work items in memory as they move from Waiting to Running to Completed or Failed,
 * and builds dashboard snapshots from them with per-queue counts and a bounded history of process
 * and queue samples. Register, MarkRunning and the finish methods change an item under that item's
 * own lock, adjust per-queue live counters and peaks, and offer each change to an optional
 * persistence buffer. GetSnapshot, which CapturePerformanceSample also drives, prunes items that
 * finished longer ago than the retention window and refreshes the peaks of running items. It then
 * builds summaries and adds at most one history sample per distinct telemetry timestamp. Most
 * failures are logged and swallowed, and when statistics are turned off through options,
 * registration returns Guid.Empty and snapshots come back empty.
 */
using System.Collections.Concurrent;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Options;
using Microsoft.Extensions.Options;

namespace NorvaVel.Reports.Web.Services;

/// <summary>
/// Implements the execution-monitor interface as well, so direct report runs and queued work share
/// the same items, counters and history.
/// </summary>
public sealed class QueueMonitoringService : IQueueMonitoringService, IReportExecutionMonitor
{
    private readonly TimeProvider timeProvider;
    private readonly ProcessTelemetrySampler telemetrySampler;
    private readonly Microsoft.Extensions.Logging.ILogger<QueueMonitoringService> logger;
    private readonly IStatisticsPersistenceBuffer? persistenceBuffer;
    private readonly StatisticsInstanceIdentity? instanceIdentity;
    /// <summary>
    /// Keyed by the Guid made in Register; finished entries stay until PruneCompleted removes them
    /// after completedRetention.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, QueueItemState> items = new();
    private readonly ConcurrentDictionary<string, QueueConfiguration> queues = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards performanceHistory, recordedFinishedItems and queueActivityStates, none of which are
    /// thread-safe. Transitions take this lock while already holding an item's SyncRoot, so code
    /// holding this lock must never then lock an item, or the two orders could deadlock.
    /// </summary>
    private readonly object performanceHistorySyncRoot = new();
    private readonly Queue<QueuePerformanceSampleSnapshot> performanceHistory = new();
    /// <summary>
    /// Ids of finished items already counted in a history sample, so each outcome is counted once;
    /// an id is dropped when its item is pruned.
    /// </summary>
    private readonly HashSet<Guid> recordedFinishedItems = [];
    /// <summary>
    /// Live waiting and active counts per queue, plus the highest values seen since the last
    /// history sample.
    /// </summary>
    private readonly Dictionary<string, QueueActivityState> queueActivityStates = new(StringComparer.Ordinal);
    /// <summary>
    /// Set by ApplyOptions and changed again on each options reload.
    /// </summary>
    private TimeSpan completedRetention;
    private int performanceHistoryCapacity;
    /// <summary>
    /// Volatile because it is read on every call without a lock while a reload may write it.
    /// </summary>
    private volatile bool statisticsEnabled;

    public QueueMonitoringService(
        TimeProvider timeProvider,
        ProcessTelemetrySampler telemetrySampler,
        Microsoft.Extensions.Logging.ILogger<QueueMonitoringService> logger,
        IOptionsMonitor<ReportsConfigurationOptions> options,
        IStatisticsPersistenceBuffer? persistenceBuffer = null,
        StatisticsInstanceIdentity? instanceIdentity = null)
    {
        this.timeProvider = timeProvider;
        this.telemetrySampler = telemetrySampler;
        this.logger = logger;
        this.persistenceBuffer = persistenceBuffer;
        this.instanceIdentity = instanceIdentity;
        // Applies the current options and then subscribes, so a configuration reload re-runs
        // ApplyOptions; null options give the defaults.
        ApplyOptions(options?.CurrentValue);
        options?.OnChange((updated, _) => ApplyOptions(updated));
    }

    /// <summary>
    /// Takes fixed IOptions, so the settings are applied once and never reloaded.
    /// </summary>
    internal QueueMonitoringService(
        TimeProvider timeProvider,
        ProcessTelemetrySampler telemetrySampler,
        Microsoft.Extensions.Logging.ILogger<QueueMonitoringService> logger,
        IOptions<ReportsConfigurationOptions>? options = null,
        IStatisticsPersistenceBuffer? persistenceBuffer = null,
        StatisticsInstanceIdentity? instanceIdentity = null)
    {
        this.timeProvider = timeProvider;
        this.telemetrySampler = telemetrySampler;
        this.logger = logger;
        this.persistenceBuffer = persistenceBuffer;
        this.instanceIdentity = instanceIdentity;
        ApplyOptions(options?.Value);
    }

    private void ApplyOptions(ReportsConfigurationOptions? options)
    {
        // Statistics stay on when there are no options or the setting is absent.
        statisticsEnabled = options?.EnableStatistics ?? true;
        var retentionMinutes = ReportsConfigurationOptions.NormalizeQueueDashboardHistoryMinutes(
            options?.QueueDashboardHistoryMinutes ?? ReportsConfigurationOptions.DefaultQueueDashboardHistoryMinutes);
        var pollingSeconds = ReportsConfigurationOptions.NormalizeQueueDashboardPollingSeconds(
            options?.QueueDashboardPollingSeconds ?? ReportsConfigurationOptions.DefaultQueueDashboardPollingSeconds);
        completedRetention = TimeSpan.FromMinutes(retentionMinutes);
        // One sample per polling interval across the retention window, e.g. 60 minutes at 5-second
        // polling gives 3600 / 5 = 720 samples. The ceiling rounds a partial interval up and
        // Math.Max keeps at least one slot.
        performanceHistoryCapacity = Math.Max(1, (int)Math.Ceiling(
            retentionMinutes * 60d / pollingSeconds));

        // When a reload shrinks the capacity, the oldest samples are dropped right away instead of
        // at the next sample.
        lock (performanceHistorySyncRoot)
            while (performanceHistory.Count > performanceHistoryCapacity)
                performanceHistory.Dequeue();
    }

    public void ConfigureQueue(string queueType, int capacity, int maximumParallelWorkers)
    {
        // While statistics are off, configuration calls are dropped, so a queue set up in that
        // state reports zero capacity and workers until it is configured again.
        if (!statisticsEnabled || string.IsNullOrWhiteSpace(queueType))
            return;

        // A later call for the same queue replaces the earlier settings; negative values are
        // clamped to zero.
        queues[queueType] = new QueueConfiguration
        {
            Capacity = Math.Max(0, capacity),
            MaximumParallelWorkers = Math.Max(0, maximumParallelWorkers)
        };
    }

    public Guid Register(QueueWorkItemMetadata metadata)
    {
        // Guid.Empty means "not tracked"; every other method returns early on it, so callers may
        // pass it back without checking.
        if (!statisticsEnabled || metadata is null || string.IsNullOrWhiteSpace(metadata.QueueType))
            return Guid.Empty;

        try
        {
            var id = Guid.NewGuid();
            var state = new QueueItemState
            {
                Id = id,
                ReportName = metadata.ReportName,
                ReportDescription = metadata.ReportDescription,
                ConnectionName = metadata.ConnectionName,
                UserId = metadata.UserId,
                UserName = metadata.UserName,
                QueueType = metadata.QueueType,
                Action = metadata.Action,
                Status = "Waiting",
                SubmittedAtUtc = timeProvider.GetUtcNow()
            };

            // The item is added and counted as Waiting under its own lock, so other code that
            // finds it in items and locks it sees the counter already raised.
            lock (state.SyncRoot)
            {
                // Fails only if the new Guid is already present; the item is then not tracked at
                // all.
                if (!items.TryAdd(id, state))
                    return Guid.Empty;
                RecordQueueActivityTransition(metadata.QueueType, null, "Waiting");
            }

            // Persisted outside the lock because CreateSnapshot takes the item lock itself.
            PersistActivity(state);
            return id;
        }
        catch (Exception ex)
        {
            LogMonitoringFailure(ex, "registering a queue item");
            return Guid.Empty;
        }
    }

    public void MarkEnqueued(Guid id)
    {
    }

    /// <summary>
    /// A failed enqueue is recorded as an ordinary failure, so it counts as Failed in summaries and
    /// samples.
    /// </summary>
    public void MarkEnqueueFailed(Guid id)
    {
        UpdateFinishedState(id, "Failed");
    }

    public void MarkRunning(Guid id)
    {
        if (id == Guid.Empty || !items.TryGetValue(id, out var state))
            return;

        // Telemetry is read before taking the lock so the item lock is held only briefly.
        var process = GetProcessSnapshotSafely();
        lock (state.SyncRoot)
        {
            // The old status decides which counter goes down, e.g. Waiting to Running lowers
            // Waiting by one and raises Active by one.
            var previousStatus = state.Status;
            state.Status = "Running";
            state.StartedAtUtc = timeProvider.GetUtcNow();
            UpdateProcessMetrics(state, process);
            RecordQueueActivityTransition(state.QueueType, previousStatus, "Running");
        }

        PersistActivity(state);
    }

    public void MarkCompleted(Guid id, long? resultDataBytes = null)
    {
        UpdateFinishedState(id, "Completed", resultDataBytes);
    }

    public void MarkFailed(Guid id)
    {
        UpdateFinishedState(id, "Failed");
    }

    /// <summary>
    /// If Register returns Guid.Empty, MarkRunning ignores it and Guid.Empty is passed back to the
    /// caller.
    /// </summary>
    Guid IReportExecutionMonitor.Start(QueueWorkItemMetadata metadata)
    {
        var id = Register(metadata);
        MarkRunning(id);
        return id;
    }

    void IReportExecutionMonitor.Complete(Guid id, long? resultDataBytes)
    {
        MarkCompleted(id, resultDataBytes);
    }

    void IReportExecutionMonitor.Fail(Guid id)
    {
        MarkFailed(id);
    }

    public QueueDashboardSnapshot GetSnapshot()
    {
        // No pruning happens here, so tracked items stay in memory until statistics are turned
        // back on and a snapshot runs.
        if (!statisticsEnabled)
        {
            return new QueueDashboardSnapshot
            {
                GeneratedAtUtc = timeProvider.GetUtcNow(),
                Items = [],
                Queues = [],
                Process = null,
                PerformanceHistory = []
            };
        }

        try
        {
            var now = timeProvider.GetUtcNow();
            // Pruning runs first so expired items appear neither in the rows nor in the summary
            // counts.
            PruneCompleted(now);
            var process = GetProcessSnapshotSafely();
            UpdateRunningProcessMetrics(process);
            // Rows are sorted Running first, then Waiting oldest first, then the rest by latest
            // time descending. Non-waiting rows all get MaxValue, so they tie and fall through to
            // the last key, e.g. a failure at 10:30 is listed above a completion at 10:10.
            var itemSnapshots = items.Values
                .Select(CreateSnapshot)
                .OrderBy(item => StatusOrder(item.Status))
                .ThenBy(item => item.Status == "Waiting" ? item.SubmittedAtUtc : DateTimeOffset.MaxValue)
                .ThenByDescending(item => item.FinishedAtUtc ?? item.StartedAtUtc ?? item.SubmittedAtUtc)
                .ToArray();

            // The list holds configured queues plus any seen on items, with InMemory, Interactive
            // and Scheduler first. OrderBy is stable, so other queues keep their first-seen order.
            var queueTypes = queues.Keys
                .Concat(itemSnapshots.Select(item => item.QueueType))
                .Where(queueType => !string.IsNullOrWhiteSpace(queueType))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(queueType => queueType switch
                {
                    "InMemory" => 0,
                    "Interactive" => 1,
                    "Scheduler" => 2,
                    _ => 3
                })
                .ToArray();

            // Counts come from the pruned rows, so Completed and Failed cover only the retention
            // window.
            var summaries = queueTypes.Select(queueType =>
            {
                queues.TryGetValue(queueType, out var configuration);
                return new QueueSummarySnapshot
                {
                    QueueType = queueType,
                    Waiting = itemSnapshots.Count(item => item.QueueType == queueType && item.Status == "Waiting"),
                    Active = itemSnapshots.Count(item => item.QueueType == queueType && item.Status == "Running"),
                    Completed = itemSnapshots.Count(item => item.QueueType == queueType && item.Status == "Completed"),
                    Failed = itemSnapshots.Count(item => item.QueueType == queueType && item.Status == "Failed"),
                    Capacity = configuration?.Capacity ?? 0,
                    MaximumParallelWorkers = configuration?.MaximumParallelWorkers ?? 0
                };
            }).ToArray();

            return new QueueDashboardSnapshot
            {
                GeneratedAtUtc = now,
                Items = itemSnapshots,
                Queues = summaries,
                Process = process is null ? null : CreateProcessSnapshotAndRecordHistory(process, summaries, itemSnapshots),
                PerformanceHistory = GetPerformanceHistory()
            };
        }
        catch (Exception ex)
        {
            // Snapshot failures are logged and an empty dashboard is returned, so monitoring never
            // throws to the dashboard. Telemetry is read again here through the safe wrapper.
            LogMonitoringFailure(ex, "creating a queue snapshot");
            // Telemetry is read again through the wrapper, so even a failed snapshot still carries
            // process data and the stored history.
            return new QueueDashboardSnapshot
            {
                GeneratedAtUtc = timeProvider.GetUtcNow(),
                Items = [],
                Queues = [],
                Process = GetProcessSnapshotSafely(),
                PerformanceHistory = GetPerformanceHistory()
            };
        }
    }

    /// <summary>
    /// A timer can call this to keep recording history samples when no dashboard is polling; the
    /// snapshot itself is thrown away.
    /// </summary>
    public void CapturePerformanceSample()
    {
        GetSnapshot();
    }

    private ProcessTelemetrySnapshot CreateProcessSnapshotAndRecordHistory(
        ProcessTelemetrySnapshot process,
        IReadOnlyCollection<QueueSummarySnapshot> summaries,
        IReadOnlyCollection<QueueItemSnapshot> itemSnapshots)
    {
        // Missing queues yield null and count as zero below.
        var memoryQueue = summaries.FirstOrDefault(queue => queue.QueueType == "InMemory");
        var schedulerQueue = summaries.FirstOrDefault(queue => queue.QueueType == "Scheduler");
        var interactiveQueue = summaries.FirstOrDefault(queue => queue.QueueType == "Interactive");
        var sample = new QueuePerformanceSampleSnapshot
        {
            InstanceId = instanceIdentity?.InstanceId,
            HostName = process.HostName,
            ProcessId = process.ProcessId,
            SampledAtUtc = process.SampledAtUtc,
            WorkingSetBytes = process.WorkingSetBytes,
            CpuPercent = process.CpuPercent,
            InMemoryWaiting = memoryQueue?.Waiting ?? 0,
            InMemoryActive = memoryQueue?.Active ?? 0,
            SchedulerWaiting = schedulerQueue?.Waiting ?? 0,
            SchedulerActive = schedulerQueue?.Active ?? 0,
            InteractiveActive = interactiveQueue?.Active ?? 0
        };

        lock (performanceHistorySyncRoot)
        {
            // A sample whose telemetry timestamp equals the last stored one is skipped, along with
            // its peak reset and outcome counting. This keeps a sampler that returns the same
            // reading twice from adding duplicate points.
            if (performanceHistory.Count == 0 ||
                performanceHistory.Last().SampledAtUtc != sample.SampledAtUtc)
            {
                // Peaks replace the point-in-time counts so short bursts show up, e.g. four items
                // that waited and started between samples report 4 waiting even when the snapshot
                // shows none.
                var memoryPeak = ApplyQueueActivityPeak("InMemory", sample.InMemoryWaiting, sample.InMemoryActive);
                sample.InMemoryWaiting = memoryPeak.Waiting;
                sample.InMemoryActive = memoryPeak.Active;
                var schedulerPeak = ApplyQueueActivityPeak("Scheduler", sample.SchedulerWaiting, sample.SchedulerActive);
                sample.SchedulerWaiting = schedulerPeak.Waiting;
                sample.SchedulerActive = schedulerPeak.Active;
                // Waiting work is not sampled for this queue, so zero is passed and only the
                // active peak is used.
                var interactivePeak = ApplyQueueActivityPeak("Interactive", 0, sample.InteractiveActive);
                sample.InteractiveActive = interactivePeak.Active;

                // Counts items finished by the sample time that no earlier sample has counted. An
                // item that finishes after the telemetry timestamp is left for the next sample.
                var outcomeSamples = itemSnapshots.Where(item =>
                    item.FinishedAtUtc.HasValue &&
                    item.FinishedAtUtc.Value <= sample.SampledAtUtc &&
                    !recordedFinishedItems.Contains(item.Id)).ToArray();

                sample.QueueDownloadCompleted = outcomeSamples.Count(item =>
                    item.QueueType == "InMemory" && item.Status == "Completed");
                sample.InteractiveCompleted = outcomeSamples.Count(item =>
                    item.QueueType == "Interactive" && item.Status == "Completed");
                sample.SchedulerCompleted = outcomeSamples.Count(item =>
                    item.QueueType == "Scheduler" && item.Status == "Completed");
                // The overall failure count covers only the three named queues; failures on other
                // queues are not counted.
                sample.Failed = outcomeSamples.Count(item =>
                    IsOverviewWorkload(item.QueueType) && item.Status == "Failed");
                sample.QueueDownloadFailed = outcomeSamples.Count(item =>
                    item.QueueType == "InMemory" && item.Status == "Failed");
                sample.InteractiveFailed = outcomeSamples.Count(item =>
                    item.QueueType == "Interactive" && item.Status == "Failed");
                sample.SchedulerFailed = outcomeSamples.Count(item =>
                    item.QueueType == "Scheduler" && item.Status == "Failed");
                foreach (var item in outcomeSamples)
                    recordedFinishedItems.Add(item.Id);

                performanceHistory.Enqueue(sample);
                while (performanceHistory.Count > performanceHistoryCapacity)
                    performanceHistory.Dequeue();
                // Peaks restart from the current live counts, so the next sample measures only the
                // interval after this one.
                ResetQueueActivityPeaks();
                // Offered to the buffer while still under the lock, so samples reach it in the
                // order they were stored.
                persistenceBuffer?.TryQueueSample(sample);
            }
        }

        // The telemetry comes back unchanged; recording the sample is a side effect.
        return process;
    }

    private static bool IsOverviewWorkload(string queueType) =>
        queueType is "InMemory" or "Interactive" or "Scheduler";

    private IReadOnlyCollection<QueuePerformanceSampleSnapshot> GetPerformanceHistory()
    {
        lock (performanceHistorySyncRoot)
            return performanceHistory.ToArray();
    }

    /// <summary>
    /// Shared by the completion and failure paths. A second call on the same item overwrites its
    /// status and finish time, but the counters change only when leaving Waiting or Running.
    /// </summary>
    private void UpdateFinishedState(Guid id, string status, long? resultDataBytes = null)
    {
        if (id == Guid.Empty || !items.TryGetValue(id, out var state))
            return;

        var process = GetProcessSnapshotSafely();
        lock (state.SyncRoot)
        {
            var previousStatus = state.Status;
            // Metrics are refreshed before the status changes, so the final telemetry reading
            // still counts toward the item's peaks.
            UpdateProcessMetrics(state, process);
            state.Status = status;
            state.FinishedAtUtc = timeProvider.GetUtcNow();
            // Byte counts are stored only for completions with a non-negative value; otherwise any
            // earlier value stays.
            if (status == "Completed" && resultDataBytes is >= 0)
                state.ResultDataBytes = resultDataBytes;
            RecordQueueActivityTransition(state.QueueType, previousStatus, status);
        }

        PersistActivity(state);
    }

    /// <summary>
    /// Errors, including errors while building the row, are swallowed so persistence can never
    /// break the report's state change.
    /// </summary>
    private void PersistActivity(QueueItemState state)
    {
        try
        {
            persistenceBuffer?.TryQueueActivity(CreateSnapshot(state));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Only Waiting and Running are counted; finished statuses just lower the counter the item
    /// leaves.
    /// </summary>
    private void RecordQueueActivityTransition(string queueType, string? previousStatus, string currentStatus)
    {
        if (string.IsNullOrWhiteSpace(queueType))
            return;

        try
        {
            lock (performanceHistorySyncRoot)
            {
                // Each queue's counters are created on its first transition.
                if (!queueActivityStates.TryGetValue(queueType, out var queueState))
                {
                    queueState = new QueueActivityState();
                    queueActivityStates[queueType] = queueState;
                }

                // Clamped at zero, so a transition with no matching earlier increment cannot make
                // a counter negative.
                if (previousStatus == "Waiting")
                    queueState.Waiting = Math.Max(0, queueState.Waiting - 1);
                else if (previousStatus == "Running")
                    queueState.Active = Math.Max(0, queueState.Active - 1);

                if (currentStatus == "Waiting")
                    queueState.Waiting++;
                else if (currentStatus == "Running")
                    queueState.Active++;

                // Peaks only rise here; ResetQueueActivityPeaks lowers them after each sample.
                queueState.PeakWaiting = Math.Max(queueState.PeakWaiting, queueState.Waiting);
                queueState.PeakActive = Math.Max(queueState.PeakActive, queueState.Active);
            }
        }
        catch (Exception ex)
        {
            LogMonitoringFailure(ex, "recording queue activity");
        }
    }

    /// <summary>
    /// Reads queueActivityStates without locking, so it relies on the caller holding
    /// performanceHistorySyncRoot, as the sampling path does. It returns the larger of the snapshot
    /// count and the peak.
    /// </summary>
    private QueueActivityPeak ApplyQueueActivityPeak(string queueType, int waiting, int active)
    {
        if (!queueActivityStates.TryGetValue(queueType, out var queueState))
            return new QueueActivityPeak { Waiting = waiting, Active = active };

        return new QueueActivityPeak
        {
            Waiting = Math.Max(waiting, queueState.PeakWaiting),
            Active = Math.Max(active, queueState.PeakActive)
        };
    }

    /// <summary>
    /// Also needs performanceHistorySyncRoot held by the caller.
    /// </summary>
    private void ResetQueueActivityPeaks()
    {
        foreach (var queueState in queueActivityStates.Values)
        {
            queueState.PeakWaiting = queueState.Waiting;
            queueState.PeakActive = queueState.Active;
        }
    }

    /// <summary>
    /// Returns null when the sampler throws; every caller treats null as "no telemetry" and skips
    /// metric updates.
    /// </summary>
    private ProcessTelemetrySnapshot? GetProcessSnapshotSafely()
    {
        try
        {
            return telemetrySampler.GetSnapshot();
        }
        catch (Exception ex)
        {
            LogMonitoringFailure(ex, "sampling process telemetry");
            return null;
        }
    }

    /// <summary>
    /// Each snapshot refreshes the peak memory and CPU of running items, and only those items are
    /// persisted again.
    /// </summary>
    private void UpdateRunningProcessMetrics(ProcessTelemetrySnapshot? process)
    {
        if (process is null)
            return;

        foreach (var state in items.Values)
        {
            var changed = false;
            lock (state.SyncRoot)
            {
                if (state.Status == "Running")
                {
                    UpdateProcessMetrics(state, process);
                    changed = true;
                }
            }

            if (changed)
                PersistActivity(state);
        }
    }

    /// <summary>
    /// Keeps the highest values seen and ignores missing readings, e.g. 200 MB then 150 MB leaves
    /// 200 MB.
    /// </summary>
    private static void UpdateProcessMetrics(QueueItemState state, ProcessTelemetrySnapshot? process)
    {
        if (process is null)
            return;

        state.HostName = process.HostName;
        state.ProcessId = process.ProcessId;
        if (process.WorkingSetBytes is { } workingSet &&
            (state.MaximumWorkingSetBytes is not { } currentMemory || workingSet > currentMemory))
        {
            state.MaximumWorkingSetBytes = workingSet;
        }

        if (process.CpuPercent is { } cpu &&
            (state.MaximumCpuPercent is not { } currentCpu || cpu > currentCpu))
        {
            state.MaximumCpuPercent = cpu;
        }
    }

    /// <summary>
    /// ConcurrentDictionary allows removal while it is being enumerated, so pruning needs no outer
    /// lock.
    /// </summary>
    private void PruneCompleted(DateTimeOffset now)
    {
        foreach (var pair in items)
        {
            DateTimeOffset? finishedAt;
            lock (pair.Value.SyncRoot)
                finishedAt = pair.Value.FinishedAtUtc;

            // The boundary counts as expired, e.g. with 60 minutes of retention an item finished
            // at 10:00 is removed by a snapshot at 11:00.
            if (finishedAt is { } completed && now - completed >= completedRetention &&
                items.TryRemove(pair.Key, out _))
            {
                // The counted-outcome id goes with the item so that set stays no larger than the
                // tracked items.
                lock (performanceHistorySyncRoot)
                    recordedFinishedItems.Remove(pair.Key);
            }
        }
    }

    /// <summary>
    /// Copies the item under its lock so a row never mixes fields from before and after a
    /// transition.
    /// </summary>
    private static QueueItemSnapshot CreateSnapshot(QueueItemState state)
    {
        lock (state.SyncRoot)
        {
            return new QueueItemSnapshot
            {
                Id = state.Id,
                ReportName = state.ReportName,
                ReportDescription = state.ReportDescription,
                ConnectionName = state.ConnectionName,
                UserId = state.UserId,
                UserName = state.UserName,
                QueueType = state.QueueType,
                Action = state.Action,
                Status = state.Status,
                SubmittedAtUtc = state.SubmittedAtUtc,
                StartedAtUtc = state.StartedAtUtc,
                FinishedAtUtc = state.FinishedAtUtc,
                HostName = state.HostName,
                ProcessId = state.ProcessId,
                MaximumWorkingSetBytes = state.MaximumWorkingSetBytes,
                MaximumCpuPercent = state.MaximumCpuPercent,
                ResultDataBytes = state.ResultDataBytes
            };
        }
    }

    /// <summary>
    /// Even logging errors are swallowed so no monitoring call raises through this path.
    /// </summary>
    private void LogMonitoringFailure(Exception ex, string operation)
    {
        try
        {
            logger.LogWarning(ex, "Queue monitoring failed while {Operation}. Report execution will continue.", operation);
        }
        catch
        {
            // Monitoring failures must remain invisible to calling report code.
        }
    }

    /// <summary>
    /// Completed, Failed and any other status share the last rank.
    /// </summary>
    private static int StatusOrder(string status) => status switch
    {
        "Running" => 0,
        "Waiting" => 1,
        _ => 2
    };

    /// <summary>
    /// Mutable per-item record; every read and write goes through SyncRoot.
    /// </summary>
    private sealed class QueueItemState
    {
        public Guid Id { get; set; }
        public string ReportName { get; set; }
        public string? ReportDescription { get; set; }
        public string? ConnectionName { get; set; }
        public string? UserId { get; set; }
        public string? UserName { get; set; }
        public string QueueType { get; set; }
        public string Action { get; set; }
        public string Status { get; set; }
        public DateTimeOffset SubmittedAtUtc { get; set; }
        public DateTimeOffset? StartedAtUtc { get; set; }
        public DateTimeOffset? FinishedAtUtc { get; set; }
        public string? HostName { get; set; }
        public int? ProcessId { get; set; }
        public long? MaximumWorkingSetBytes { get; set; }
        public double? MaximumCpuPercent { get; set; }
        public long? ResultDataBytes { get; set; }
        public object SyncRoot { get; } = new();
    }

    private sealed class QueueConfiguration
    {
        public int Capacity { get; set; }
        public int MaximumParallelWorkers { get; set; }
    }

    private sealed class QueueActivityPeak
    {
        public int Waiting { get; set; }
        public int Active { get; set; }
    }

    /// <summary>
    /// Live and peak counters for one queue, guarded by performanceHistorySyncRoot.
    /// </summary>
    private sealed class QueueActivityState
    {
        public int Waiting { get; set; }
        public int Active { get; set; }
        public int PeakWaiting { get; set; }
        public int PeakActive { get; set; }
    }
}
