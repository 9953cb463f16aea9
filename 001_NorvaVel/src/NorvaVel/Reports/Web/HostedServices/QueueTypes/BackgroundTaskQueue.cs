/*
 * Buffers background work items in an unbounded single-reader channel, and a resizable gate limits
 * how many items can wait in it. Each item takes a slot from the gate before it is written and
 * gives the slot back when a reader removes it. The gate's size comes from
 * BackgroundTaskQueueCapacity and is updated whenever the options monitor reports a change.
 * Producers call QueueAsync, and one consumer calls ReadQueueAsync or drains everything with
 * ReadAllTasks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Options;
using DevExpress.XtraReports.UI;
using NorvaVel.Reports.Web.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace NorvaVel.Reports.Web.HostedServices.QueueTypes
{
    public class BackgroundTaskQueue : IBackgroundTaskQueue
    {
        private readonly Channel<Func<CancellationToken, IServiceScope, ValueTask>> queue;
        private readonly ResizableGate capacityGate;
        public BackgroundTaskQueue(IOptionsMonitor<ReportsConfigurationOptions> reportsOptions)
        {
            capacityGate = new ResizableGate(reportsOptions.CurrentValue.BackgroundTaskQueueCapacity);
            // SingleReader tells the channel that only one read runs at a time, so ReadQueueAsync
            // and ReadAllTasks must not be called concurrently.
            queue = Channel.CreateUnbounded<Func<CancellationToken, IServiceScope, ValueTask>>(new UnboundedChannelOptions
            {
                SingleReader = true
            });
            reportsOptions.OnChange((options, _) => capacityGate.Resize(options.BackgroundTaskQueueCapacity));
        }

        internal BackgroundTaskQueue(IOptions<ReportsConfigurationOptions> reportsOptions)
            : this(new StaticOptionsMonitor<ReportsConfigurationOptions>(reportsOptions.Value))
        {
        }
        public async ValueTask QueueAsync(Func<CancellationToken, IServiceScope, ValueTask> workItem)
        {
            if (workItem == null)
            {
                throw new ArgumentNullException(nameof(workItem));
            }
            // The slot is taken before the write so that a failed write can hand it back. Without
            // the Release below, each failure would shrink the capacity for good.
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

        /// <summary>
        /// The metadata is ignored here, and the item is queued exactly as by the one-argument
        /// overload.
        /// </summary>
        public ValueTask QueueAsync(Func<CancellationToken, IServiceScope, ValueTask> workItem, QueueWorkItemMetadata? metadata)
        {
            return QueueAsync(workItem);
        }

        public async ValueTask<Func<CancellationToken, IServiceScope, ValueTask>> ReadQueueAsync(CancellationToken cancellationToken)
        {
            // The slot is returned only after an item has actually left the channel. A cancelled
            // read throws before Release, so it frees nothing.
            var workItem = await queue.Reader.ReadAsync(cancellationToken);
            capacityGate.Release();
            return workItem;
        }
        public IEnumerable<Func<CancellationToken, IServiceScope, ValueTask>> ReadAllTasks()
        {
            var result = new List<Func<CancellationToken, IServiceScope, ValueTask>>();
            // Takes only what is present now, without waiting, and releases one slot per item. An
            // empty channel yields an empty list.
            while (queue.Reader.TryRead(out var item))
            {
                capacityGate.Release();
                result.Add(item);
            }
            return result;
        }
    }
}
