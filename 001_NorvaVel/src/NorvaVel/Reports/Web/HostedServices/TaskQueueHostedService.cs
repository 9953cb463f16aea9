using NorvaVel.Reports.Core.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace NorvaVel.Reports.Web.HostedServices;

/// <summary>
/// Drains one task queue, running at most the given number of work items at a time; the limit is
/// read again before each item is taken, so a changed setting applies to the next item. Each item
/// runs on the thread pool with a scope of its own, which is disposed afterwards whether or not the
/// item disposed it already. A failing item is logged and never stops the queue.
/// </summary>
public abstract class TaskQueueHostedService : BackgroundService
{
    private readonly IBackgroundTaskQueue taskQueue;
    private readonly IServiceScopeFactory scopeFactory;
    private readonly ILogger logger;
    private readonly Func<int> parallelThreads;

    protected TaskQueueHostedService(IBackgroundTaskQueue taskQueue, IServiceScopeFactory scopeFactory, ILogger logger, Func<int> parallelThreads)
    {
        this.taskQueue = taskQueue;
        this.scopeFactory = scopeFactory;
        this.logger = logger;
        this.parallelThreads = parallelThreads;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.LogApplication(GetType().Name + " is starting.", "Background");
        List<Task> running = new();
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                running.RemoveAll(task => task.IsCompleted);
                // A limit below 1 still lets one item run.
                while (running.Count >= Math.Max(1, parallelThreads()))
                {
                    await Task.WhenAny(running).ConfigureAwait(false);
                    running.RemoveAll(task => task.IsCompleted);
                }

                Func<CancellationToken, IServiceScope, ValueTask> workItem = await taskQueue.ReadQueueAsync(stoppingToken).ConfigureAwait(false);
                running.Add(Task.Run(() => RunAsync(workItem, stoppingToken)));
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }

        // Items already taken get the stopping token and are awaited, so none is cut off silently.
        await Task.WhenAll(running).ConfigureAwait(false);
    }

    private async Task RunAsync(Func<CancellationToken, IServiceScope, ValueTask> workItem, CancellationToken stoppingToken)
    {
        await using AsyncServiceScope scope = scopeFactory.CreateAsyncScope();
        try
        {
            await workItem(stoppingToken, scope).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogApplication(ex, "Error (" + GetType().Name + "): work item failed | " + ex.Message,
                new LogAction { ApplicationType = "Background", ErrorType = "Error" });
        }
    }
}
