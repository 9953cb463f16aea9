/*
 * Queues scheduler work items for one reader, with a capacity that follows configuration at
 * runtime. A ResizableGate lease is taken before each write to an unbounded channel and returned
 * when the item is read out. The gate's limit, not the channel, therefore bounds how many items
 * wait, and producers block once it is full. Items queued with metadata are wrapped so the
 * monitoring service sees them registered, enqueued, running, then completed or failed. Every
 * monitoring call has its own catch, so monitoring errors do not stop queuing or execution.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Options;
using NorvaVel.Reports.Web.Services;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace NorvaVel.Reports.Web.HostedServices.QueueTypes;

/// <summary>
/// Internal test support: a never-changing IOptionsMonitor over a fixed options value,
/// for constructing an options-backed queue directly without a DI container.
/// </summary>
internal sealed class StaticOptionsMonitor<TOptions>(TOptions value) : IOptionsMonitor<TOptions>
{
    /// <summary>
    /// Get ignores the name, and OnChange never calls the listener, so a queue built on this
    /// monitor keeps its first capacity.
    /// </summary>
    public TOptions CurrentValue { get; } = value;

    public TOptions Get(string? name) => CurrentValue;

    public IDisposable OnChange(Action<TOptions, string?> listener) => EmptyDisposable.Instance;

    private sealed class EmptyDisposable : IDisposable
    {
        public static readonly EmptyDisposable Instance = new();
        public void Dispose() { }
    }
}

public class SchedulerTaskQueue : IBackgroundTaskQueue
{
    private readonly Channel<Func<CancellationToken, IServiceScope, ValueTask>> queue;
    private readonly ResizableGate capacityGate;
    private readonly IQueueMonitoringService queueMonitoringService;

    public SchedulerTaskQueue(
        IOptionsMonitor<ReportsConfigurationOptions> reportsOptions,
        IQueueMonitoringService queueMonitoringService)
    {
        this.queueMonitoringService = queueMonitoringService;
        // ResizableGate raises a zero or negative capacity to 1, so a capacity of 0 still lets one
        // item wait.
        capacityGate = new ResizableGate(reportsOptions.CurrentValue.SchedulerBackgroundTaskQueueCapacity);
        // All back-pressure comes from the gate. SingleReader means only one consumer may call
        // ReadQueueAsync or ReadAllTasks at a time.
        queue = Channel.CreateUnbounded<Func<CancellationToken, IServiceScope, ValueTask>>(
            new UnboundedChannelOptions { SingleReader = true });

        ReportsConfigurationOptions initial = reportsOptions.CurrentValue;
        try
        {
            // Errors from ConfigureQueue are swallowed so a monitoring failure cannot stop the
            // queue from being constructed.
            queueMonitoringService.ConfigureQueue(
                "Scheduler",
                initial.SchedulerBackgroundTaskQueueCapacity,
                initial.SchedulerParallelThreads);
        }
        catch
        {
        }

        // On a reload the limit changes at once. Growing admits blocked producers straight away,
        // while shrinking below current usage keeps new producers blocked until enough items are
        // read out.
        reportsOptions.OnChange((options, _) =>
        {
            capacityGate.Resize(options.SchedulerBackgroundTaskQueueCapacity);
            try
            {
                queueMonitoringService.ConfigureQueue(
                    "Scheduler",
                    options.SchedulerBackgroundTaskQueueCapacity,
                    options.SchedulerParallelThreads);
            }
            catch
            {
            }
        });
    }

    // Constructor-injection shim for tests and callers that do not carry an
    // IOptionsMonitor: wraps the current value in a static monitor.
    internal SchedulerTaskQueue(
        IOptions<ReportsConfigurationOptions> reportsOptions,
        IQueueMonitoringService queueMonitoringService)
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

        if (metadata == null)
        {
            await QueueAsync(workItem).ConfigureAwait(false);
            return;
        }

        // The caller's metadata object is changed here and read again by the wrapper after the
        // work item returns. ExecutionFailed and ResultDataBytes therefore report whatever the
        // work item set before returning.
        metadata.QueueType = "Scheduler";
        Guid itemId = Guid.Empty;
        Func<CancellationToken, IServiceScope, ValueTask> trackedWorkItem = workItem;

        try
        {
            itemId = queueMonitoringService.Register(metadata);
            // Guid.Empty from Register means the item is not tracked, so the original delegate is
            // queued without the wrapper.
            if (itemId != Guid.Empty)
            {
                trackedWorkItem = async (cancellationToken, scope) =>
                {
                    try
                    {
                        queueMonitoringService.MarkRunning(itemId);
                    }
                    catch
                    {
                    }

                    try
                    {
                        await workItem(cancellationToken, scope).ConfigureAwait(false);
                        try
                        {
                            // A work item that returns normally can still report failure through
                            // ExecutionFailed; otherwise its ResultDataBytes are recorded on
                            // completion.
                            if (metadata.ExecutionFailed)
                            {
                                queueMonitoringService.MarkFailed(itemId);
                            }
                            else
                            {
                                queueMonitoringService.MarkCompleted(itemId, metadata.ResultDataBytes);
                            }
                        }
                        catch
                        {
                        }
                    }
                    catch
                    {
                        try
                        {
                            queueMonitoringService.MarkFailed(itemId);
                        }
                        catch
                        {
                        }

                        // The exception is rethrown after the item is marked failed, so whoever
                        // runs the delegate still sees it.
                        throw;
                    }
                };
            }
        }
        catch
        {
            // If registration throws, the item is queued untracked, as if Register had returned
            // Guid.Empty.
            itemId = Guid.Empty;
            trackedWorkItem = workItem;
        }

        try
        {
            await EnqueueAsync(trackedWorkItem).ConfigureAwait(false);
        }
        catch
        {
            try
            {
                // If waiting for capacity or writing to the channel throws, this is called even
                // when itemId is Guid.Empty, and the exception then propagates to the caller.
                queueMonitoringService.MarkEnqueueFailed(itemId);
            }
            catch
            {
            }

            throw;
        }

        try
        {
            // This runs only after EnqueueAsync returns, so an item whose enqueue failed is never
            // reported as enqueued.
            queueMonitoringService.MarkEnqueued(itemId);
        }
        catch
        {
        }
    }

    public async ValueTask<Func<CancellationToken, IServiceScope, ValueTask>> ReadQueueAsync(CancellationToken cancellationToken)
    {
        Func<CancellationToken, IServiceScope, ValueTask> workItem = await queue.Reader.ReadAsync(cancellationToken).ConfigureAwait(false);
        // The lease is returned as soon as an item leaves the channel, not when it finishes, so
        // capacity counts waiting items only. A cancelled read takes no item and releases nothing.
        capacityGate.Release();
        return workItem;
    }

    public IEnumerable<Func<CancellationToken, IServiceScope, ValueTask>> ReadAllTasks()
    {
        List<Func<CancellationToken, IServiceScope, ValueTask>> tasks = [];
        // Drains only what is buffered now, without waiting, and releases one lease per item so
        // blocked producers can go on.
        while (queue.Reader.TryRead(out Func<CancellationToken, IServiceScope, ValueTask>? workItem))
        {
            capacityGate.Release();
            tasks.Add(workItem);
        }

        return tasks;
    }

    private async ValueTask EnqueueAsync(Func<CancellationToken, IServiceScope, ValueTask> workItem)
    {
        // No cancellation token is passed, so a producer waits for capacity with no time limit.
        await capacityGate.AcquireAsync().ConfigureAwait(false);
        try
        {
            await queue.Writer.WriteAsync(workItem).ConfigureAwait(false);
        }
        catch
        {
            // A failed write returns its lease, so the gate's usage stays equal to the number of
            // buffered items.
            capacityGate.Release();
            throw;
        }
    }
}
