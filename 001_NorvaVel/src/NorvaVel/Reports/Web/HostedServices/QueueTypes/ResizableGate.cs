using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace NorvaVel.Reports.Web.HostedServices.QueueTypes;

// Private concurrency primitive that backs the scheduler queue's capacity. Unlike
// a bounded Channel, whose capacity is fixed at construction, the limit can be
// changed at runtime.
internal sealed class ResizableGate
{
    /// <summary>
    /// All fields are read and written only under this lock, so usage, limit and the waiter queue
    /// always change together.
    /// </summary>
    private readonly object syncRoot = new();
    private readonly Queue<TaskCompletionSource<bool>> waiters = new();
    private int limit;
    private int usage;

    public ResizableGate(int initialLimit)
    {
        // A limit below 1 is raised to 1, so a zero or negative capacity never blocks every caller
        // forever.
        limit = Math.Max(1, initialLimit);
    }

    public int Limit
    {
        get
        {
            lock (syncRoot)
            {
                return limit;
            }
        }
    }

    public ValueTask AcquireAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        TaskCompletionSource<bool> waiter;
        lock (syncRoot)
        {
            if (usage < limit)
            {
                usage++;
                return ValueTask.CompletedTask;
            }

            // Continuations run asynchronously so that granting a waiter inside the lock never
            // runs the caller's continuation while the lock is held.
            waiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            waiters.Enqueue(waiter);

            // Cancellation only completes the waiter's task; the canceled entry stays in the queue
            // until GrantWaiters dequeues it, and TrySetResult then fails, so no lease is counted
            // for it.
            if (cancellationToken.CanBeCanceled)
            {
                CancellationTokenRegistration registration = cancellationToken.Register(
                    () => waiter.TrySetCanceled(cancellationToken));
                // The registration is disposed once the waiter completes either way, so tokens
                // that are never canceled do not keep dead callbacks.
                waiter.Task.ContinueWith(
                    _ => registration.Dispose(),
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }

            return new ValueTask(waiter.Task);
        }
    }

    public void Release()
    {
        lock (syncRoot)
        {
            // Each Release must match exactly one granted lease; an extra call throws instead of
            // letting usage go negative.
            if (usage <= 0)
            {
                throw new InvalidOperationException("The resizable gate has no active lease to release.");
            }

            usage--;
            GrantWaiters();
        }
    }

    public void Resize(int newLimit)
    {
        lock (syncRoot)
        {
            // Shrinking does not revoke held leases; usage may stay above the new limit until
            // enough Release calls arrive.
            limit = Math.Max(1, newLimit);
            GrantWaiters();
        }
    }

    private void GrantWaiters()
    {
        // Only admit waiters while there is headroom. Resize(newLimit) is immediate:
        // when the limit shrinks below the current usage (the scheduler drainers can
        // hold several leases that are only returned after their dequeue loop exits),
        // waiters must keep blocking until Release() brings usage back under the new
        // limit. Granting them unconditionally here would leave the queue reporting
        // the new limit while still running more leases than allowed.
        while (usage < limit && waiters.Count > 0)
        {
            TaskCompletionSource<bool> waiter = waiters.Dequeue();
            // Waiters are admitted in FIFO order, and usage rises only for a waiter that was still
            // pending.
            if (waiter.TrySetResult(true))
            {
                usage++;
            }
        }
    }
}
