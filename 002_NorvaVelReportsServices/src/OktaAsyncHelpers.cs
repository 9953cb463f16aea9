/*
 * Two helpers that consume an IAsyncEnumerable with cancellation: one returns the first item or
 * default, the other collects every item into a list.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

public static class OktaAsyncHelpers
{
    public static async Task<T?> FirstOrDefaultAsyncCompat<T>(IAsyncEnumerable<T> source, CancellationToken cancellationToken = default)
    {
        // Returning inside the loop disposes the enumerator after one item; an empty source falls
        // through to default.
        await foreach (var item in source.WithCancellation(cancellationToken))
        {
            return item;
        }
        return default;
    }
    public static async Task<List<T>> ToListAsyncCompat<T>(IAsyncEnumerable<T> source, CancellationToken cancellationToken = default)
    {
        var list = new List<T>();
        await foreach (var item in source.WithCancellation(cancellationToken))
        {
            list.Add(item);
        }
        return list;
    }
}
