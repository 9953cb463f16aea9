using System.Collections.Concurrent;
using System.Data;
using NorvaVel.Reports.Core.Models;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Primitives;

namespace NorvaVel.Reports.Services
{
    /// <summary>
    /// Keeps the decrypted data set and parameters of a completed report per user and storage, each
    /// with a sliding expiration; a zero or negative one caches nothing. RemoveStorage drops the
    /// entries of a storage for every user.
    /// </summary>
    public sealed class CompletedReportDataSetCache
    {
        private readonly MemoryCache cache = new MemoryCache(new MemoryCacheOptions());
        private readonly ConcurrentDictionary<string, CancellationTokenSource> storages = new ConcurrentDictionary<string, CancellationTokenSource>();

        public DataSet GetOrCreate(string userId, string storageId, TimeSpan slidingExpiration, Func<DataSet> factory)
            => GetOrCreate("DataSet", userId, storageId, slidingExpiration, factory);

        public IEnumerable<Parameter> GetOrCreateParameters(string userId, string storageId, TimeSpan slidingExpiration, Func<IEnumerable<Parameter>> factory)
            => GetOrCreate("Parameters", userId, storageId, slidingExpiration, factory);

        public void RemoveStorage(string storageId)
        {
            // The token source is cancelled, not disposed, so an entry being added meanwhile can
            // still take its token and is dropped at once.
            if (storageId != null && storages.TryRemove(storageId, out var eviction))
            {
                eviction.Cancel();
            }
        }

        private T GetOrCreate<T>(string kind, string userId, string storageId, TimeSpan slidingExpiration, Func<T> factory)
        {
            if (slidingExpiration <= TimeSpan.Zero || storageId == null)
            {
                return factory();
            }

            return cache.GetOrCreate((kind, userId, storageId), entry =>
            {
                entry.SlidingExpiration = slidingExpiration;
                entry.AddExpirationToken(new CancellationChangeToken(storages.GetOrAdd(storageId, _ => new CancellationTokenSource()).Token));
                return factory();
            });
        }
    }
}
