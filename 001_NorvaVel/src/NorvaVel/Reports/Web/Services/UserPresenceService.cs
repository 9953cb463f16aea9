/*
 * Tracks in memory which users are online, based on connection events. Connect, heartbeat and
 * disconnect calls update one state per user id, holding each connection's last-seen time and the
 * user's last activity time, and return a snapshot of it. A connection counts as live only if it
 * was seen within the last 90 seconds; stale ones are pruned whenever a snapshot is built, and a
 * user is online while any live connection remains. Blank user ids are not stored and get an
 * offline snapshot, and user entries leave the dictionary only through Clear.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace NorvaVel.Reports.Web.Services
{
    public sealed class UserPresenceSnapshot
    {
        public string UserId { get; set; }
        public bool IsOnline { get; set; }
        public DateTimeOffset? LastActivityUtc { get; set; }
    }

    public sealed class UserPresenceService : IUserPresenceService
    {
        private static readonly TimeSpan ConnectionTimeout = TimeSpan.FromSeconds(90);
        private readonly ConcurrentDictionary<string, PresenceState> users =
            new(StringComparer.Ordinal);

        public UserPresenceService(DateTimeOffset trackingStartedUtc)
        {
            TrackingStartedUtc = trackingStartedUtc;
        }

        public DateTimeOffset TrackingStartedUtc { get; }

        /// <summary>
        /// Connected and Heartbeat both refresh the connection's last-seen time, so a connect
        /// counts as a first heartbeat.
        /// </summary>
        public UserPresenceSnapshot Connected(string userId, string connectionId)
        {
            return RecordActivity(userId, connectionId);
        }

        public UserPresenceSnapshot Heartbeat(string userId, string connectionId)
        {
            return RecordActivity(userId, connectionId);
        }

        public UserPresenceSnapshot Disconnected(string userId, string connectionId)
        {
            if (string.IsNullOrWhiteSpace(userId))
                return EmptySnapshot(userId);

            DateTimeOffset now = DateTimeOffset.UtcNow;
            // An unknown user is added here too, so a disconnect still records the activity time.
            PresenceState state = users.GetOrAdd(userId, _ => new PresenceState());
            if (!string.IsNullOrWhiteSpace(connectionId))
                state.Connections.TryRemove(connectionId, out _);
            // Interlocked keeps the 64-bit write atomic while other calls for the same user run
            // concurrently.
            Interlocked.Exchange(ref state.LastActivityUtcTicks, now.UtcTicks);
            return CreateSnapshot(userId, state, now);
        }

        public UserPresenceSnapshot GetSnapshot(string userId)
        {
            // Looks up without adding, so querying an unknown user stores nothing.
            if (string.IsNullOrWhiteSpace(userId) || !users.TryGetValue(userId, out PresenceState state))
                return EmptySnapshot(userId);
            return CreateSnapshot(userId, state, DateTimeOffset.UtcNow);
        }

        public void Clear()
        {
            users.Clear();
        }

        private UserPresenceSnapshot RecordActivity(string userId, string connectionId)
        {
            if (string.IsNullOrWhiteSpace(userId))
                return EmptySnapshot(userId);

            DateTimeOffset now = DateTimeOffset.UtcNow;
            PresenceState state = users.GetOrAdd(userId, _ => new PresenceState());
            if (!string.IsNullOrWhiteSpace(connectionId))
            {
                // Stores the current time for the connection, whether it is new or existing.
                state.Connections.AddOrUpdate(
                    connectionId,
                    now.UtcTicks,
                    (_, __) => now.UtcTicks);
            }
            Interlocked.Exchange(ref state.LastActivityUtcTicks, now.UtcTicks);
            return CreateSnapshot(userId, state, now);
        }

        private static UserPresenceSnapshot CreateSnapshot(
            string userId,
            PresenceState state,
            DateTimeOffset now)
        {
            // Removes connections last seen more than 90 seconds before now; one last seen at t =
            // 0 is still live at t = 90 s and gone at t = 91 s. The matches are copied with ToList
            // before removal.
            long staleBefore = now.Subtract(ConnectionTimeout).UtcTicks;
            foreach (KeyValuePair<string, long> connection in state.Connections.Where(connection =>
                         connection.Value < staleBefore).ToList())
            {
                state.Connections.TryRemove(connection.Key, out _);
            }

            // Zero means no activity time has been recorded yet, which gives a null
            // LastActivityUtc.
            long lastActivityTicks = Interlocked.Read(ref state.LastActivityUtcTicks);

            return new UserPresenceSnapshot
            {
                UserId = userId,
                IsOnline = !state.Connections.IsEmpty,
                LastActivityUtc = lastActivityTicks > 0
                    ? new DateTimeOffset(lastActivityTicks, TimeSpan.Zero)
                    : null
            };
        }

        private static UserPresenceSnapshot EmptySnapshot(string userId)
        {
            return new UserPresenceSnapshot
            {
                UserId = userId,
                IsOnline = false,
                LastActivityUtc = null
            };
        }

        private sealed class PresenceState
        {
            public ConcurrentDictionary<string, long> Connections { get; } =
                new(StringComparer.Ordinal);
            /// <summary>
            /// A field rather than a property, so Interlocked can take it by reference; it holds
            /// UTC ticks.
            /// </summary>
            public long LastActivityUtcTicks;
        }
    }
}
