/*
 * Declares a queue of work items, each a delegate that takes a CancellationToken and an
 * IServiceScope. Callers enqueue items, optionally with QueueWorkItemMetadata; a consumer awaits
 * them one at a time or lists them all as a sequence.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NorvaVel.Reports.Core.Models;
using Microsoft.Extensions.DependencyInjection;

namespace NorvaVel.Reports.Core.Interfaces
{
    public interface IBackgroundTaskQueue
    {
        ValueTask QueueAsync(Func<CancellationToken, IServiceScope, ValueTask> workItem);

        ValueTask QueueAsync(
            Func<CancellationToken, IServiceScope, ValueTask> workItem,
            QueueWorkItemMetadata metadata);

        ValueTask<Func<CancellationToken, IServiceScope, ValueTask>> ReadQueueAsync(
            CancellationToken cancellationToken);

        IEnumerable<Func<CancellationToken, IServiceScope, ValueTask>> ReadAllTasks();
    }
}
