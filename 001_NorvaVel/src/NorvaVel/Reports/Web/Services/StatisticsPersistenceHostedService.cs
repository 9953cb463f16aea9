/*
 * Runs in the background and moves records from the statistics buffer into the reports database in
 * batches of up to 250. After the first signal it waits up to five more seconds, or until 250
 * records are queued, so that bursts are written together. Each batch is drained, written in a
 * fresh dependency-injection scope, and requeued if the write fails. Failures back off
 * exponentially and log a throttled warning. Writes can be retried: existing activity rows are
 * updated in place, and samples whose Id is already stored are skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Database.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace NorvaVel.Reports.Web.Services
{
    public sealed class StatisticsPersistenceHostedService : BackgroundService
    {
        /// <summary>
        /// Used both as the size of each drained batch and as the queue length that ends the
        /// collection wait early.
        /// </summary>
        private const int MaximumBatchSize = 250;
        private static readonly TimeSpan FlushInterval = TimeSpan.FromSeconds(5);
        private readonly IStatisticsPersistenceBuffer buffer;
        private readonly IServiceScopeFactory scopeFactory;
        private readonly ILogger<StatisticsPersistenceHostedService> logger;
        /// <summary>
        /// Starts at the minimum value so the first failure is logged; after that, warnings are at
        /// least five minutes apart.
        /// </summary>
        private DateTimeOffset nextWarningAtUtc = DateTimeOffset.MinValue;

        public StatisticsPersistenceHostedService(
            IStatisticsPersistenceBuffer buffer,
            IServiceScopeFactory scopeFactory,
            ILogger<StatisticsPersistenceHostedService> logger)
        {
            this.buffer = buffer;
            this.scopeFactory = scopeFactory;
            this.logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Zero means the last attempt succeeded or there was nothing to write; otherwise it
            // holds the current back-off.
            TimeSpan retryDelay = TimeSpan.Zero;
            while (!stoppingToken.IsCancellationRequested)
            {
                if (retryDelay > TimeSpan.Zero)
                {
                    try
                    {
                        // During back-off the loop does not wait for the signal; it drains again
                        // once the delay ends.
                        await Task.Delay(retryDelay, stoppingToken);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
                else
                {
                    // Waits up to five seconds for the first record. On timeout or cancellation it
                    // still falls through to Drain, so queued records are picked up at least every
                    // five seconds.
                    bool hasWork = await buffer.WaitForWorkAsync(FlushInterval, stoppingToken);
                    if (hasWork)
                    {
                        DateTimeOffset flushAt = DateTimeOffset.UtcNow.Add(FlushInterval);
                        // Keeps collecting until 250 records are queued or five seconds have
                        // passed since the first signal. Each wait returns as soon as another
                        // record is signalled, and the count is then checked again.
                        while (buffer.Count < MaximumBatchSize &&
                            DateTimeOffset.UtcNow < flushAt &&
                            !stoppingToken.IsCancellationRequested)
                        {
                            TimeSpan remaining = flushAt - DateTimeOffset.UtcNow;
                            if (remaining <= TimeSpan.Zero)
                                break;
                            await buffer.WaitForWorkAsync(remaining, stoppingToken);
                        }
                    }
                }

                StatisticsPersistenceBatch batch = buffer.Drain(MaximumBatchSize);
                // Nothing to write, so the loop goes back to waiting without back-off.
                if (batch.Count == 0)
                {
                    retryDelay = TimeSpan.Zero;
                    continue;
                }

                try
                {
                    await PersistBatchAsync(batch, stoppingToken);
                    retryDelay = TimeSpan.Zero;
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    // The service is stopping mid-write, so the batch goes back to the buffer for
                    // the final flush to try once more.
                    buffer.Requeue(batch);
                    break;
                }
                catch (Exception exception)
                {
                    // Back-off doubles from five seconds up to a cap of 300: 5, 10, 20, 40, 80,
                    // 160, then 300, since 320 exceeds the cap. A success resets it to zero.
                    buffer.Requeue(batch);
                    retryDelay = retryDelay == TimeSpan.Zero
                        ? TimeSpan.FromSeconds(5)
                        : TimeSpan.FromSeconds(Math.Min(300, retryDelay.TotalSeconds * 2));

                    DateTimeOffset now = DateTimeOffset.UtcNow;
                    if (now >= nextWarningAtUtc)
                    {
                        logger.LogWarning(
                            exception,
                            "Statistics persistence is unavailable. Records remain in the bounded retry buffer.");
                        nextWarningAtUtc = now.AddMinutes(5);
                    }
                }
            }

            // Runs once the loop has ended, which happens only after stopping was requested.
            await FlushOnShutdownAsync();
        }

        private async Task PersistBatchAsync(StatisticsPersistenceBatch batch, CancellationToken cancellationToken)
        {
            using IServiceScope scope = scopeFactory.CreateScope();
            // A new scope per batch gives each write its own database context, so entities tracked
            // by a failed attempt are not carried into the retry.
            var database = scope.ServiceProvider.GetRequiredService<WebReportsDatabaseContext>();

            if (batch.Activities.Count > 0)
            {
                string[] activityIds = batch.Activities.Select(activity => activity.Id).Distinct(StringComparer.Ordinal).ToArray();
                // Loads, as tracked entities keyed by Id, only the rows whose Id appears in this
                // batch.
                Dictionary<string, StatisticsReportActivity> existingActivities = await database.StatisticsReportActivities
                    .Where(BuildIdPredicate<StatisticsReportActivity>(activityIds))
                    .ToDictionaryAsync(activity => activity.Id, cancellationToken);

                foreach (StatisticsReportActivity activity in batch.Activities)
                {
                    // An existing row is updated through change tracking from the fetched entity;
                    // a new one is added as is, and later records with its Id update it.
                    if (existingActivities.TryGetValue(activity.Id, out StatisticsReportActivity existing))
                        CopyActivity(activity, existing);
                    else
                    {
                        database.StatisticsReportActivities.Add(activity);
                        existingActivities[activity.Id] = activity;
                    }
                }
            }

            if (batch.Samples.Count > 0)
            {
                string[] sampleIds = batch.Samples.Select(sample => sample.Id).Distinct(StringComparer.Ordinal).ToArray();
                // Process samples are never updated after creation, so reconnecting an
                // identifier-only query is enough to skip rows already written by a
                // failed flush. This avoids materializing the complete sample table
                // while preserving idempotency after transient database errors.
                List<string> existingSampleIds = await database.StatisticsProcessSamples
                    .Where(BuildIdPredicate<StatisticsProcessSample>(sampleIds))
                    .Select(sample => sample.Id)
                    .ToListAsync(cancellationToken);
                HashSet<string> existingSampleIdSet = existingSampleIds.ToHashSet(StringComparer.Ordinal);

                database.StatisticsProcessSamples.AddRange(
                    batch.Samples.Where(sample => !existingSampleIdSet.Contains(sample.Id)));
            }

            // One save writes the updated activities, new activities and new samples; if it
            // throws, the caller requeues the whole batch.
            await database.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Builds entity =&gt; false || entity.Id == id1 || entity.Id == id2 and so on, for the
        /// query provider to translate. With ids "a" and "b" it tests both; a null or empty list
        /// gives a predicate that matches nothing. TEntity must have a property named Id, or
        /// Expression.Property throws.
        /// </summary>
        internal static Expression<Func<TEntity, bool>> BuildIdPredicate<TEntity>(
            IReadOnlyCollection<string> ids)
        {
            ParameterExpression parameter = Expression.Parameter(typeof(TEntity), "entity");
            MemberExpression idProperty = Expression.Property(parameter, "Id");
            // Starting from false lets every id be folded in with OrElse without a special first
            // case.
            Expression predicate = Expression.Constant(false);
            foreach (string id in ids ?? Array.Empty<string>())
            {
                predicate = Expression.OrElse(
                    predicate,
                    Expression.Equal(idProperty, Expression.Constant(id, typeof(string))));
            }
            return Expression.Lambda<Func<TEntity, bool>>(predicate, parameter);
        }

        private async Task FlushOnShutdownAsync()
        {
            // Only one batch of at most 250 records is tried; anything still queued after it is
            // not written.
            StatisticsPersistenceBatch batch = buffer.Drain(MaximumBatchSize);
            if (batch.Count == 0)
                return;

            try
            {
                // A separate three-second token is used because the stopping token is already
                // cancelled when this runs.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                await PersistBatchAsync(batch, timeout.Token);
            }
            catch
            {
                // Shutdown must not wait indefinitely for the reporting database.
            }
        }

        /// <summary>
        /// Copies every field except Id onto the tracked entity, so change tracking records the new
        /// values as an update of the existing row.
        /// </summary>
        private static void CopyActivity(
            StatisticsReportActivity source,
            StatisticsReportActivity target)
        {
            target.InstanceId = source.InstanceId;
            target.HostName = source.HostName;
            target.ProcessId = source.ProcessId;
            target.ReportName = source.ReportName;
            target.ReportDescription = source.ReportDescription;
            target.ConnectionName = source.ConnectionName;
            target.UserId = source.UserId;
            target.UserName = source.UserName;
            target.QueueType = source.QueueType;
            target.Action = source.Action;
            target.Status = source.Status;
            target.SubmittedAtUtc = source.SubmittedAtUtc;
            target.StartedAtUtc = source.StartedAtUtc;
            target.FinishedAtUtc = source.FinishedAtUtc;
            target.LastUpdatedAtUtc = source.LastUpdatedAtUtc;
            target.MaximumWorkingSetBytes = source.MaximumWorkingSetBytes;
            target.MaximumCpuPercent = source.MaximumCpuPercent;
            target.ResultDataBytes = source.ResultDataBytes;
        }
    }
}
