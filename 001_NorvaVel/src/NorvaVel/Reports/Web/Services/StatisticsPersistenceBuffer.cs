/*
 * Holds report lifecycle records and process performance samples in memory until a background
 * consumer writes them out, so producers never wait on storage. Producers call TryQueueActivity
 * and TryQueueSample, which skip the record rather than block when the lock is busy, and which
 * swallow any exception; each queued record wakes the consumer through a one-slot semaphore. The
 * consumer waits with WaitForWorkAsync, takes records with Drain, and hands a failed batch back
 * with Requeue. Activities and samples share one backlog limit. When that limit is reached, the
 * oldest samples are evicted first, then a finished activity, then the least recently updated one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NorvaVel.Reports.Database.Entities;

namespace NorvaVel.Reports.Web.Services
{
    /// <summary>
    /// Each construction gets a new random GUID as its instance id, so two identities made in the
    /// same process still differ. Host name and process id come from the running process.
    /// </summary>
    public sealed class StatisticsInstanceIdentity
    {
        public StatisticsInstanceIdentity()
        {
            InstanceId = Guid.NewGuid().ToString("D");
            HostName = Environment.MachineName;
            ProcessId = Environment.ProcessId;
        }

        public string InstanceId { get; }
        public string HostName { get; }
        public int ProcessId { get; }
    }

    /// <summary>
    /// Result of one Drain call; Count is the combined number of activities and samples, so an
    /// empty batch has Count 0.
    /// </summary>
    public sealed class StatisticsPersistenceBatch
    {
        public IReadOnlyCollection<StatisticsReportActivity> Activities { get; init; } =
            Array.Empty<StatisticsReportActivity>();

        public IReadOnlyCollection<StatisticsProcessSample> Samples { get; init; } =
            Array.Empty<StatisticsProcessSample>();

        public int Count => Activities.Count + Samples.Count;
    }

    public sealed class StatisticsPersistenceBuffer : IStatisticsPersistenceBuffer, IDisposable
    {
        internal const int MaximumBacklog = 25000;
        private readonly StatisticsInstanceIdentity identity;
        private readonly object syncRoot = new();
        /// <summary>
        /// Holds one pending record per report item, keyed by its Id in "D" form; a later snapshot
        /// of the same item replaces the earlier one, so only the latest state is written.
        /// </summary>
        private readonly Dictionary<string, StatisticsReportActivity> activities =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by the sample time in UTC ticks, so the first entry is the oldest sample, and two
        /// samples with the same tick replace each other.
        /// </summary>
        private readonly SortedDictionary<long, StatisticsProcessSample> samples =
            new();
        /// <summary>
        /// Initial count 0 and maximum 1, so any number of records queued between two waits
        /// collapse into a single wake-up of the consumer.
        /// </summary>
        private readonly SemaphoreSlim workSignal = new(0, 1);
        private readonly int maximumBacklog;

        public StatisticsPersistenceBuffer(StatisticsInstanceIdentity identity)
            : this(identity, MaximumBacklog)
        {
        }

        internal StatisticsPersistenceBuffer(StatisticsInstanceIdentity identity, int maximumBacklog)
        {
            this.identity = identity;
            // A limit of 0 or below becomes 1.
            this.maximumBacklog = Math.Max(1, maximumBacklog);
        }

        public int Count
        {
            get
            {
                lock (syncRoot)
                    return activities.Count + samples.Count;
            }
        }

        public void TryQueueActivity(QueueItemSnapshot item)
        {
            // Items without an Id cannot be keyed, so they are ignored.
            if (item == null || item.Id == Guid.Empty)
                return;

            try
            {
                // TryEnter does not wait: if another thread holds the lock, this snapshot is
                // dropped so the reporting path is not delayed, and the next snapshot of the same
                // item carries the newer state.
                if (!Monitor.TryEnter(syncRoot))
                    return;
                try
                {
                    string id = item.Id.ToString("D");
                    // Only a new key grows the backlog; replacing an existing item's record keeps
                    // the count unchanged, so no eviction is needed then.
                    if (!activities.ContainsKey(id))
                        MakeRoomForLifecycleRecord();

                    // Fields are cut to fixed lengths. A null host name falls back to this
                    // process's host, and only a null status becomes "Waiting", while an empty one
                    // is kept. LastUpdatedAtUtc is the enqueue time, which Requeue and eviction
                    // compare.
                    activities[id] = new StatisticsReportActivity
                    {
                        Id = id,
                        InstanceId = identity.InstanceId,
                        HostName = Truncate(item.HostName ?? identity.HostName, 250),
                        ProcessId = item.ProcessId,
                        ReportName = Truncate(item.ReportName, 250),
                        ReportDescription = Truncate(item.ReportDescription, 500),
                        ConnectionName = Truncate(item.ConnectionName, 250),
                        UserId = Truncate(item.UserId, 450),
                        UserName = Truncate(item.UserName, 450),
                        QueueType = Truncate(item.QueueType, 50),
                        Action = Truncate(item.Action, 50),
                        Status = Truncate(item.Status, 25) ?? "Waiting",
                        SubmittedAtUtc = item.SubmittedAtUtc.UtcDateTime,
                        StartedAtUtc = item.StartedAtUtc?.UtcDateTime,
                        FinishedAtUtc = item.FinishedAtUtc?.UtcDateTime,
                        LastUpdatedAtUtc = DateTime.UtcNow,
                        MaximumWorkingSetBytes = item.MaximumWorkingSetBytes,
                        MaximumCpuPercent = item.MaximumCpuPercent,
                        ResultDataBytes = item.ResultDataBytes
                    };
                }
                finally
                {
                    Monitor.Exit(syncRoot);
                }

                SignalWork();
            }
            catch
            {
                // Statistics persistence never participates in report completion.
            }
        }

        public void TryQueueSample(QueuePerformanceSampleSnapshot sample)
        {
            if (sample == null)
                return;

            try
            {
                // As with activities, a busy lock drops the sample instead of waiting.
                if (!Monitor.TryEnter(syncRoot))
                    return;
                try
                {
                    // At the limit, one oldest sample is evicted to make room; if the backlog
                    // holds only activities, the new sample is dropped instead. With a limit of 3,
                    // for example, 2 activities and 1 sample evict that sample and store the new
                    // one, while 3 activities leave the new sample out.
                    if (activities.Count + samples.Count >= maximumBacklog && samples.Count > 0)
                        samples.Remove(samples.Keys.First());
                    if (activities.Count + samples.Count >= maximumBacklog)
                        return;

                    // Each stored sample gets a new Id here; the writer uses that Id to skip rows
                    // it already saved when a batch is retried.
                    samples[sample.SampledAtUtc.UtcDateTime.Ticks] =
                        new StatisticsProcessSample
                        {
                            Id = Guid.NewGuid().ToString("D"),
                            InstanceId = identity.InstanceId,
                            HostName = identity.HostName,
                            ProcessId = identity.ProcessId,
                            SampledAtUtc = sample.SampledAtUtc.UtcDateTime,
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
                            SchedulerFailed = sample.SchedulerFailed
                        };
                }
                finally
                {
                    Monitor.Exit(syncRoot);
                }

                SignalWork();
            }
            catch
            {
                // Statistics persistence never participates in report execution.
            }
        }

        /// <summary>
        /// Returns true when a record was queued since the last wait, and consumes that signal.
        /// Returns false on timeout and also on cancellation instead of throwing, so the caller
        /// must check its token itself.
        /// </summary>
        public async ValueTask<bool> WaitForWorkAsync(
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            try
            {
                return await workSignal.WaitAsync(timeout, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }

        public StatisticsPersistenceBatch Drain(int maximumRecords)
        {
            var drainedActivities = new List<StatisticsReportActivity>();
            var drainedSamples = new List<StatisticsProcessSample>();
            // A request of 0 or less still drains one record.
            maximumRecords = Math.Max(1, maximumRecords);

            lock (syncRoot)
            {
                // Activities go first, in the dictionary's enumeration order, up to the limit.
                // ToArray copies the selected pairs so they can be removed while looping.
                foreach (KeyValuePair<string, StatisticsReportActivity> pair in activities.Take(maximumRecords).ToArray())
                {
                    drainedActivities.Add(pair.Value);
                    activities.Remove(pair.Key);
                }

                // Samples fill the remaining space, oldest first. With a limit of 250, 100 queued
                // activities and 500 samples yield 100 activities and the 150 oldest samples,
                // while 300 activities yield 250 activities and no samples.
                while (drainedActivities.Count + drainedSamples.Count < maximumRecords && samples.Count > 0)
                {
                    KeyValuePair<long, StatisticsProcessSample> sample = samples.First();
                    drainedSamples.Add(sample.Value);
                    samples.Remove(sample.Key);
                }
            }

            return new StatisticsPersistenceBatch
            {
                Activities = drainedActivities,
                Samples = drainedSamples
            };
        }

        /// <summary>
        /// Puts back a batch whose write failed, then wakes the consumer again.
        /// </summary>
        public void Requeue(StatisticsPersistenceBatch batch)
        {
            if (batch == null || batch.Count == 0)
                return;

            try
            {
                lock (syncRoot)
                {
                    // Requeued samples only fill free space and evict nothing; once the limit is
                    // reached, the batch's remaining samples are dropped.
                    foreach (StatisticsProcessSample sample in batch.Samples)
                    {
                        if (activities.Count + samples.Count >= maximumBacklog)
                            break;
                        samples[sample.SampledAtUtc.ToUniversalTime().Ticks] = sample;
                    }

                    foreach (StatisticsReportActivity activity in batch.Activities)
                    {
                        // Called for every requeued activity, even one whose Id is already queued
                        // again, and it may evict samples just restored above.
                        MakeRoomForLifecycleRecord();
                        // A snapshot queued since the drain with a later LastUpdatedAtUtc is kept,
                        // so a retry does not overwrite newer state; on equal times the requeued
                        // record wins.
                        if (!activities.TryGetValue(activity.Id, out StatisticsReportActivity current) ||
                            current.LastUpdatedAtUtc <= activity.LastUpdatedAtUtc)
                        {
                            activities[activity.Id] = activity;
                        }
                    }
                }

                SignalWork();
            }
            catch
            {
                // Statistics persistence never participates in report execution.
            }
        }

        /// <summary>
        /// Frees one slot when the backlog is full. It first evicts the oldest samples until the
        /// count is below the limit. Only when no samples remain does it remove one activity,
        /// preferring a Completed or Failed one and otherwise the one with the oldest
        /// LastUpdatedAtUtc. Below the limit it does nothing.
        /// </summary>
        private void MakeRoomForLifecycleRecord()
        {
            while (activities.Count + samples.Count >= maximumBacklog && samples.Count > 0)
                samples.Remove(samples.Keys.First());
            if (activities.Count + samples.Count < maximumBacklog)
                return;

            KeyValuePair<string, StatisticsReportActivity> terminalActivity = activities.FirstOrDefault(pair =>
                pair.Value.Status == "Completed" || pair.Value.Status == "Failed");
            // FirstOrDefault on key-value pairs yields a pair with a null key when nothing
            // matches, which is why the key is tested.
            if (!string.IsNullOrEmpty(terminalActivity.Key))
            {
                activities.Remove(terminalActivity.Key);
                return;
            }

            KeyValuePair<string, StatisticsReportActivity> oldestActivity = activities
                .OrderBy(pair => pair.Value.LastUpdatedAtUtc)
                .FirstOrDefault();
            if (!string.IsNullOrEmpty(oldestActivity.Key))
                activities.Remove(oldestActivity.Key);
        }

        /// <summary>
        /// Releasing only at count 0 keeps the semaphore within its maximum of 1.
        /// </summary>
        private void SignalWork()
        {
            if (workSignal.CurrentCount == 0)
                workSignal.Release();
        }

        /// <summary>
        /// Null and empty strings pass through unchanged; longer values keep their first
        /// maximumLength UTF-16 characters.
        /// </summary>
        private static string Truncate(string value, int maximumLength)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maximumLength)
                return value;
            return value.Substring(0, maximumLength);
        }

        public void Dispose()
        {
            workSignal.Dispose();
        }
    }
}
