/*
 * Queues report download work items in an unbounded single-reader channel guarded by a resizable
 * capacity gate, and reports each item's life cycle to a queue monitoring service. Items queued
 * with metadata are registered first and then wrapped, so the monitor sees them move from queued
 * to running to completed or failed. Items without metadata go straight to the channel. Every
 * monitoring call sits in its own catch-all, so a monitoring failure never stops an item from
 * being queued or run. Consumers take items with ReadQueueAsync or ReadAllTasks, which return one
 * gate slot per item removed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Options;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using NorvaVel.Reports.Web.Services;

namespace NorvaVel.Reports.Web.HostedServices.QueueTypes
{
    public class QueueDownloadTaskQueue : IBackgroundTaskQueue
    {
        private readonly Channel<Func<CancellationToken, IServiceScope, ValueTask>> queue;
        private readonly ResizableGate capacityGate;
        private readonly IQueueMonitoringService queueMonitoringService;

        public QueueDownloadTaskQueue(IOptionsMonitor<ReportsConfigurationOptions> reportsOptions, IQueueMonitoringService queueMonitoringService)
        {
            this.queueMonitoringService = queueMonitoringService;
            capacityGate = new ResizableGate(reportsOptions.CurrentValue.QueueDownloadReportsCapacity);
            // SingleReader means only one read may run at a time, so ReadQueueAsync and
            // ReadAllTasks must not be called concurrently.
            queue = Channel.CreateUnbounded<Func<CancellationToken, IServiceScope, ValueTask>>(new UnboundedChannelOptions
            {
                SingleReader = true
            });

            // At startup a thread count of zero or less falls back to 4, so 0 gives 4 here. The
            // change handler below clamps with Math.Max instead, so 0 becomes 1 after a reload.
            var tasks = reportsOptions.CurrentValue.QueueDownloadReportsParallelThreads > 0 ? reportsOptions.CurrentValue.QueueDownloadReportsParallelThreads : 4;
            try 
            { 
                queueMonitoringService.ConfigureQueue("InMemory", reportsOptions.CurrentValue.QueueDownloadReportsCapacity, tasks); 
            } 
            catch 
            { 
            }

            // The gate is resized first, so if reconfiguring the monitor throws, the new capacity
            // still takes effect.
            reportsOptions.OnChange((options, _) =>
            {
                capacityGate.Resize(options.QueueDownloadReportsCapacity);
                try
                {
                    queueMonitoringService.ConfigureQueue("InMemory", options.QueueDownloadReportsCapacity, Math.Max(1, options.QueueDownloadReportsParallelThreads));
                }
                catch
                {
                }
            });
        }

        internal QueueDownloadTaskQueue(IOptions<ReportsConfigurationOptions> reportsOptions, IQueueMonitoringService queueMonitoringService)
            : this(new StaticOptionsMonitor<ReportsConfigurationOptions>(reportsOptions.Value), queueMonitoringService)
        {
        }

        public async ValueTask QueueAsync(Func<CancellationToken, IServiceScope, ValueTask> workItem)
        {
            if (workItem == null)
            {
                throw new ArgumentNullException(nameof(workItem));
            }
            await EnqueueAsync(workItem).ConfigureAwait(false);
        }

        public async ValueTask QueueAsync(Func<CancellationToken, IServiceScope, ValueTask> workItem, QueueWorkItemMetadata? metadata)
        {
            if (workItem == null)
            {
                throw new ArgumentNullException(nameof(workItem));
            }

            // Without metadata there is nothing to register, so the item takes the plain path with
            // no monitoring.
            if (metadata == null)
            {
                await QueueAsync(workItem).ConfigureAwait(false);
                return;
            }

            // The queue type is stamped on the caller's metadata object before Register, so the
            // monitor row records the in-memory backend.
            metadata.QueueType = "InMemory";
            var id = Guid.Empty;
            Func<CancellationToken, IServiceScope, ValueTask> wrappedWorkItem = workItem;

            try
            {
                // Registering the monitor row before Enqueue can introduce a
                // phantom "Queued" entry when capacity wait/channel write fails.
                // If Register fails, we continue with original workItem so
                // monitoring instrumentation cannot cancel report execution.
                id = queueMonitoringService.Register(metadata);
                if (id != Guid.Empty)
                {
                    // The wrapper captures id and the metadata object itself. Values written to
                    // ExecutionFailed or ResultDataBytes while the item runs are therefore read
                    // only after it returns.
                    wrappedWorkItem = async (cancellationToken, scope) =>
                    {
                        try
                        {
                            queueMonitoringService.MarkRunning(id);
                        }
                        catch
                        {
                        }

                        try
                        {
                            await workItem(cancellationToken, scope).ConfigureAwait(false);
                            // This inner catch keeps a failing MarkFailed or MarkCompleted away
                            // from the outer catch. Otherwise a run that succeeded would be marked
                            // failed and its error rethrown.
                            try
                            {
                                // A work item can finish without throwing yet flag failure through
                                // the metadata. That run is recorded as failed rather than
                                // completed.
                                if (metadata.ExecutionFailed)
                                {
                                    queueMonitoringService.MarkFailed(id);
                                    return;
                                }
                                queueMonitoringService.MarkCompleted(id, metadata.ResultDataBytes);
                            }
                            catch
                            {
                            }
                        }
                        catch
                        {
                            try
                            {
                                queueMonitoringService.MarkFailed(id);
                            }
                            catch
                            {
                            }

                            // Rethrowing keeps the work item's own exception visible to whatever
                            // runs the queue. Only the monitoring update is best effort.
                            throw;
                        }
                    };
                }
            }
            catch
            {
                // If Register or building the wrapper throws, the item falls back to running
                // unmonitored.
                id = Guid.Empty;
                wrappedWorkItem = workItem;
            }

            try
            {
                // EnqueueAsync may wait for a gate slot. The monitor hears about the outcome only
                // after that wait and the write finish.
                await EnqueueAsync(wrappedWorkItem).ConfigureAwait(false);
            }
            catch
            {
                try
                {
                    // The id passed is the one from Register, or Guid.Empty when registration
                    // threw. The exception is then rethrown so the caller sees the enqueue
                    // failure.
                    queueMonitoringService.MarkEnqueueFailed(id);
                }
                catch
                {
                }

                throw;
            }

            try
            {
                // MarkEnqueued is called only after the write succeeded, so a failed wait or write
                // never leaves the row marked as enqueued.
                queueMonitoringService.MarkEnqueued(id);
            }
            catch
            {
            }
        }

        public async ValueTask<Func<CancellationToken, IServiceScope, ValueTask>> ReadQueueAsync(CancellationToken cancellationToken)
        {
            // The slot is returned only once an item has left the channel. A cancelled read throws
            // first and frees nothing.
            var workItem = await queue.Reader.ReadAsync(cancellationToken).ConfigureAwait(false);
            capacityGate.Release();
            return workItem;
        }

        public IEnumerable<Func<CancellationToken, IServiceScope, ValueTask>> ReadAllTasks()
        {
            var result = new List<Func<CancellationToken, IServiceScope, ValueTask>>();

            // Takes only what is present now, releasing one slot per item. An empty channel gives
            // an empty list.
            while (queue.Reader.TryRead(out var item))
            {
                capacityGate.Release();
                result.Add(item);
            }

            return result;
        }

        /// <summary>
        /// Both QueueAsync overloads use this path: take a slot, then write. The slot is handed
        /// back if the write throws, so failures do not shrink capacity.
        /// </summary>
        private async ValueTask EnqueueAsync(Func<CancellationToken, IServiceScope, ValueTask> workItem)
        {
            await capacityGate.AcquireAsync().ConfigureAwait(false);
            try
            {
                await queue.Writer.WriteAsync(workItem).ConfigureAwait(false);
            }
            catch
            {
                capacityGate.Release();
                throw;
            }
        }
    }
}
