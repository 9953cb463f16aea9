// Stand-in for Okta.Sdk (no registry serves it): ToListAsyncCompat as the extension method ServiceOktaAccountController calls on a user's groups.
namespace Okta.Sdk;

public static class AsyncEnumerableExtensions
{
    public static Task<List<T>> ToListAsyncCompat<T>(this IAsyncEnumerable<T> source)
    {
        return source.ToListAsync().AsTask();
    }
}
