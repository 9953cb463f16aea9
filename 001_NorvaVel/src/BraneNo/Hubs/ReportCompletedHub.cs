/*
 * Tracks each signed-in user's SignalR connections so that exactly one connection per user sits in
 * a group named after that user's id. Two lists per user live in the shared memory cache: keys
 * "{id}_ACTIVE" and "{id}_ALL". Connect and disconnect both take one static lock, reload both
 * lists, edit them, and write them back through UpdateCache. For example, if user u1 opens A then
 * B, active holds [A] and all holds [A, B]. If A then closes, B is promoted into active and into
 * group u1.
 */
using NorvaVel.Reports.Core.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Caching.Memory;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace BraneNo.Hubs {
    [Authorize]
    public class ReportCompletedHub : Hub<IReportCompletedHub> {
        private readonly IMemoryCache cache;
        private readonly string groupName;
        private readonly string? currentUserId;
        /// <summary>
        /// Group name and id used when the NameIdentifier claim is absent, so such connections
        /// share one group.
        /// </summary>
        private const string USERS = "USERS";
        private const string ACTIVE = "ACTIVE";
        private const string ALL = "ALL";
        /// <summary>
        /// Static, so connect and disconnect for every user on every hub instance run one at a
        /// time, which keeps each read-edit-write of the cached lists whole.
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim connectionLock = new System.Threading.SemaphoreSlim(1, 1);

        private System.Collections.Generic.List<Item> allConnections;
        private System.Collections.Generic.List<Item> activeConnection;

        public ReportCompletedHub(Microsoft.AspNetCore.Http.IHttpContextAccessor httpContext, IMemoryCache cache) {
            this.cache = cache;

            // Name and Id are both set from this value, so the matches below compare only the
            // user.
            currentUserId = httpContext.HttpContext.User?.FindFirstValue(ClaimTypes.NameIdentifier) ?? USERS;

            groupName = currentUserId;

            activeConnection = this.cache.Get<System.Collections.Generic.List<Item>>($"{groupName}_{ACTIVE}") ?? new System.Collections.Generic.List<Item>();
            allConnections = this.cache.Get<System.Collections.Generic.List<Item>>($"{groupName}_{ALL}") ?? new System.Collections.Generic.List<Item>();
        }

        public override async System.Threading.Tasks.Task OnConnectedAsync() {

            await connectionLock.WaitAsync().ConfigureAwait(false);
            try {
            // The lists are reloaded inside the lock because those read in the constructor may be
            // stale once another connection has changed the cache.
            activeConnection = this.cache.Get<System.Collections.Generic.List<Item>>($"{groupName}_{ACTIVE}") ?? new System.Collections.Generic.List<Item>();
            allConnections = this.cache.Get<System.Collections.Generic.List<Item>>($"{groupName}_{ALL}") ?? new System.Collections.Generic.List<Item>();

            var connection = new Item {
                Name = groupName,
                Value = Context.ConnectionId,
                Id = currentUserId
            };

            // Only the first connection for a user becomes active and joins the group; later ones
            // are just recorded in the all list.
            if (!activeConnection.Any(c => c.Name == connection.Name && c.Id == connection.Id)) {
                activeConnection.Add(connection);

                await Groups.AddToGroupAsync(connection.Value, connection.Name).ConfigureAwait(false);
            }

            // Every connection is recorded here, including the active one.
            allConnections.Add(connection);

            UpdateCache();
            } finally {
                connectionLock.Release();
            }

            await base.OnConnectedAsync().ConfigureAwait(false);
        }

        public override async System.Threading.Tasks.Task OnDisconnectedAsync(System.Exception exception) {

            await connectionLock.WaitAsync().ConfigureAwait(false);
            try {
            activeConnection = this.cache.Get<System.Collections.Generic.List<Item>>($"{groupName}_{ACTIVE}") ?? new System.Collections.Generic.List<Item>();
            allConnections = this.cache.Get<System.Collections.Generic.List<Item>>($"{groupName}_{ALL}") ?? new System.Collections.Generic.List<Item>();

            var connection = new Item {
                Name = groupName,
                Value = Context.ConnectionId,
                Id = currentUserId
            };

            // Matching on Value picks this exact connection among the user's entries.
            var removeconnection = allConnections.FirstOrDefault(c => c.Name == connection.Name && c.Id == connection.Id && c.Value == connection.Value);

            if (removeconnection != null) {
                allConnections.Remove(removeconnection);
            }

            // Leaves the group only if the closing connection was the active one.
            if (activeConnection.Any(c => c.Name == connection.Name && c.Id == connection.Id && c.Value == connection.Value)) {
                removeconnection = activeConnection.FirstOrDefault(c => c.Name == connection.Name && c.Id == connection.Id && c.Value == connection.Value);

                activeConnection.Remove(removeconnection);
            await Groups.RemoveFromGroupAsync(removeconnection.Value, removeconnection.Name).ConfigureAwait(false);
        }

            // Promotes the earliest remaining connection in the all list, so the user's group
            // keeps one member while any connection stays open.
            if (!activeConnection.Any(c => c.Name == connection.Name && c.Id == connection.Id)) {
                var connectionExist = allConnections.FirstOrDefault(c => c.Name == connection.Name && c.Id == connection.Id);

                if (connectionExist != null) {
                    activeConnection.Add(connectionExist);

                    await Groups.AddToGroupAsync(connectionExist.Value, connectionExist.Name).ConfigureAwait(false);
                }
            }

            UpdateCache();
            } finally {
                connectionLock.Release();
            }

            await base.OnDisconnectedAsync(exception).ConfigureAwait(false);
        }


        /// <summary>
        /// Must run inside the lock so the two lists are stored as a matching pair.
        /// </summary>
        private void UpdateCache() {
            cache.Set($"{groupName}_{ACTIVE}", activeConnection);
            cache.Set($"{groupName}_{ALL}", allConnections);
        }
    }
}
