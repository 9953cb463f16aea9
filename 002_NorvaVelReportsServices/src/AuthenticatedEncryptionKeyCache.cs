/*
 * Keeps PBKDF2 output in memory so that decrypting the same envelope again skips key stretching.
 * Entries are keyed by a SHA-256 hash over passphrase, envelope header, tag, purpose and context,
 * and each holds a Lazy so concurrent callers for one key share a single derivation. GetOrDerive
 * hands out a copy of the 64-byte key material and refreshes its access time. When it inserted a
 * new entry, it then trims back to the size limit. Removed or expired entries are zeroed, and the
 * expiry window follows configuration changes.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Options;
using Microsoft.Extensions.Options;

namespace NorvaVel.Reports.Services;

/// <summary>
/// Caches a bounded number of PBKDF2 outputs for WR2 envelopes. Cache entries
/// use sliding expiration and contain key material only (never the passphrase).
/// </summary>
public sealed class AuthenticatedEncryptionKeyCache {
    private const int DefaultMaximumEntries = 2048;
    private const int DefaultSlidingExpirationMinutes = 45;
    private const string CacheDomain = "NorvaVel.WR2.DerivedKey.v1";
    private long slidingExpirationTicks;
    private readonly int maximumEntries;
    private readonly Func<DateTimeOffset> utcNow;
    /// <summary>
    /// Values are Lazy so a derivation runs at most once per inserted entry, even when several
    /// threads call GetOrAdd for the same key.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<KeyEntry>> entries = new(StringComparer.Ordinal);
    private long derivationCount;

    public AuthenticatedEncryptionKeyCache(IOptionsMonitor<ReportsConfigurationOptions> options)
        : this(TimeSpan.FromMinutes(GetSlidingExpirationMinutes(options)), DefaultMaximumEntries, () => DateTimeOffset.UtcNow) {
        // A changed option takes effect on the next lookup; existing entries are judged against
        // the new window, not the one they were created under.
        options.OnChange((updated, _) => Interlocked.Exchange(ref slidingExpirationTicks, TimeSpan.FromMinutes(GetSlidingExpirationMinutes(updated)).Ticks));
    }

    internal AuthenticatedEncryptionKeyCache(TimeSpan slidingExpiration, int maximumEntries = DefaultMaximumEntries, Func<DateTimeOffset> utcNow = null) {
        if (slidingExpiration <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(slidingExpiration));
        if (maximumEntries <= 0) throw new ArgumentOutOfRangeException(nameof(maximumEntries));
        slidingExpirationTicks = slidingExpiration.Ticks;
        this.maximumEntries = maximumEntries;
        this.utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    internal int Count => entries.Count;

    internal long DerivationCount => Interlocked.Read(ref derivationCount);

    internal byte[] GetOrDerive(string passphrase, ReadOnlySpan<byte> envelopeHeader, ReadOnlySpan<byte> authenticationTag, EncryptionPurpose purpose, string context, Func<byte[]> derive, out string cacheKey) {
        if (string.IsNullOrEmpty(passphrase)) throw new ArgumentException("An encryption passphrase is required.", nameof(passphrase));
        if (derive == null) throw new ArgumentNullException(nameof(derive));
        // The key is computed before the loop, so retries after expiry or a concurrent clear reuse
        // the same slot.
        cacheKey = CreateCacheKey(passphrase, envelopeHeader, authenticationTag, purpose, context);

        while (true) {
            var nowTicks = utcNow().UtcDateTime.Ticks;
            var lazy = new Lazy<KeyEntry>(() => {
                Interlocked.Increment(ref derivationCount);
                var value = derive();
                if (value == null || value.Length != 64) {
                    if (value != null) CryptographicOperations.ZeroMemory(value);
                    throw new CryptographicException("WR2 key derivation returned invalid key material.");
                }
                return new KeyEntry(value, nowTicks);
            }, LazyThreadSafetyMode.ExecutionAndPublication);
            // GetOrAdd may return a Lazy another thread inserted; from here on this call uses
            // selected, not lazy.
            var selected = entries.GetOrAdd(cacheKey, lazy);
            KeyEntry result;
            try {
                result = selected.Value;
            }
            catch {
                // A failed derivation is removed only if this exact Lazy is still stored, so the
                // next call retries instead of rethrowing the exception the Lazy has cached.
                TryRemoveExact(cacheKey, selected);
                throw;
            }
            if (result.IsExpired(nowTicks, Interlocked.Read(ref slidingExpirationTicks))) {
                // Only the thread that actually removes the entry zeroes it; every thread then
                // loops to derive fresh keys.
                if (TryRemoveExact(cacheKey, selected)) result.Clear();
                continue;
            }
            result.Touch(nowTicks);
            // Only the caller whose new entry was inserted trims, and its own key is shielded from
            // eviction.
            if (ReferenceEquals(selected, lazy)) Trim(cacheKey, nowTicks);
            // TryCopy fails when another thread zeroed the entry after the expiry check, and the
            // loop then starts over; on success the caller gets a fresh array it can zero without
            // touching the entry.
            if (result.TryCopy(out var copy)) return copy;
        }
    }

    internal void Remove(string cacheKey) {
        if (string.IsNullOrEmpty(cacheKey)) return;
        if (entries.TryRemove(cacheKey, out var removed)) Clear(removed);
    }

    private static int GetSlidingExpirationMinutes(IOptionsMonitor<ReportsConfigurationOptions> options) =>
        GetSlidingExpirationMinutes(options?.CurrentValue);

    private static int GetSlidingExpirationMinutes(ReportsConfigurationOptions options) {
        // Falls back to 45 minutes when options are missing or the setting is zero or negative.
        var minutes = options?.VisualizeReportCacheSlidingExpiration ?? 0;
        return minutes > 0 ? minutes : DefaultSlidingExpirationMinutes;
    }

    /// <summary>
    /// Append length-prefixes every field, so shifting bytes between neighbouring fields changes
    /// the hash; salt and iteration count sit inside the header, so each envelope gets its own
    /// entry.
    /// </summary>
    private static string CreateCacheKey(string passphrase, ReadOnlySpan<byte> envelopeHeader, ReadOnlySpan<byte> authenticationTag, EncryptionPurpose purpose, string context) {
        var domain = Encoding.UTF8.GetBytes(CacheDomain);
        var passphraseBytes = Encoding.UTF8.GetBytes(passphrase);
        var contextBytes = Encoding.UTF8.GetBytes(context ?? string.Empty);
        try {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            Append(hash, domain);
            Append(hash, passphraseBytes);
            Append(hash, envelopeHeader);
            Append(hash, authenticationTag);
            hash.AppendData([(byte) purpose]);
            Append(hash, contextBytes);
            return Convert.ToHexString(hash.GetHashAndReset());
        }
        finally {
            CryptographicOperations.ZeroMemory(passphraseBytes);
            CryptographicOperations.ZeroMemory(contextBytes);
        }
    }

    private static void Append(IncrementalHash hash, ReadOnlySpan<byte> value) {
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, value.Length);
        hash.AppendData(length);
        hash.AppendData(value);
    }

    /// <summary>
    /// The first pass drops expired entries but skips any whose Lazy hasn't run, so trimming never
    /// forces a derivation; the second pass evicts the least recently touched entry until the count
    /// fits.
    /// </summary>
    private void Trim(string preservedKey, long nowTicks) {
        if (entries.Count <= maximumEntries) return;
        foreach (var pair in entries) {
            if (string.Equals(pair.Key, preservedKey, StringComparison.Ordinal) || !pair.Value.IsValueCreated) continue;
            KeyEntry entry;
            try { entry = pair.Value.Value; } catch { TryRemoveExact(pair.Key, pair.Value); continue; }
            if (entry.IsExpired(nowTicks, slidingExpirationTicks) && TryRemoveExact(pair.Key, pair.Value)) entry.Clear();
        }
        while (entries.Count > maximumEntries) {
            KeyValuePair<string, Lazy<KeyEntry>>? oldest = null;
            var oldestTicks = long.MaxValue;
            foreach (var pair in entries) {
                if (string.Equals(pair.Key, preservedKey, StringComparison.Ordinal)) continue;
                long ticks;
                // An entry still being derived ranks as long.MinValue, so it is evicted before any
                // finished one.
                try { ticks = pair.Value.IsValueCreated ? pair.Value.Value.LastAccessTicks : long.MinValue; }
                catch { TryRemoveExact(pair.Key, pair.Value); continue; }
                if (ticks < oldestTicks) {
                    oldest = pair;
                    oldestTicks = ticks;
                }
            }
            if (oldest == null) break;
            if (TryRemoveExact(oldest.Value.Key, oldest.Value.Value)) Clear(oldest.Value.Value);
        }
    }

    /// <summary>
    /// Removes only if the key still maps to this very Lazy, so an entry another thread put in its
    /// place survives.
    /// </summary>
    private bool TryRemoveExact(string key, Lazy<KeyEntry> expected) => entries.TryRemove(new KeyValuePair<string, Lazy<KeyEntry>>(key, expected));

    private static void Clear(Lazy<KeyEntry> entry) {
        if (!entry.IsValueCreated) return;
        try { entry.Value.Clear(); } catch { }
    }

    /// <summary>
    /// Holds one 64-byte key set plus its last access time; the lock keeps TryCopy from copying
    /// bytes that Clear is zeroing.
    /// </summary>
    private sealed class KeyEntry {
        private readonly byte[] keyMaterial;
        private long lastAccessTicks;
        private bool cleared;
        private readonly object keyMaterialLock = new();

        internal KeyEntry(byte[] keyMaterial, long createdTicks) {
            this.keyMaterial = keyMaterial;
            lastAccessTicks = createdTicks;
        }

        internal long LastAccessTicks => Interlocked.Read(ref lastAccessTicks);

        internal bool TryCopy(out byte[] copy) {
            lock (keyMaterialLock) {
                if (cleared) { copy = null; return false; }
                copy = keyMaterial.AsSpan().ToArray();
                return true;
            }
        }

        internal bool IsExpired(long nowTicks, long expirationTicks) {
            var last = LastAccessTicks;
            // A clock reading earlier than the last access never counts as expired. With a
            // 45-minute window (27,000,000,000 ticks), an entry touched at tick 0 expires at tick
            // 27,000,000,000 exactly.
            return nowTicks >= last && nowTicks - last >= expirationTicks;
        }

        internal void Touch(long nowTicks) => Interlocked.Exchange(ref lastAccessTicks, nowTicks);

        internal void Clear() {
            lock (keyMaterialLock) {
                if (cleared) return;
                CryptographicOperations.ZeroMemory(keyMaterial);
                cleared = true;
            }
        }
    }
}
