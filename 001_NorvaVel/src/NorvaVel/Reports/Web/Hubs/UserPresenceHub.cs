/*
 * A SignalR hub that relays user presence. Each connect, heartbeat and disconnect is passed to
 * IUserPresenceService with the user id and connection id. The snapshot it returns is sent as
 * PresenceChanged to the observer group, which only connections in the Admin role join.
 * EnableUserPresence is read on each call from an options snapshot. When it is off, connecting or
 * sending a heartbeat aborts the connection, and a disconnect records nothing.
 */
using NorvaVel.Reports.Core.Models.Options;
using NorvaVel.Reports.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Options;

namespace NorvaVel.Reports.Web.Hubs;

[Authorize]
public sealed class UserPresenceHub : Hub<IUserPresenceClient>
{
    /// <summary>
    /// Used both for joining the group and for broadcasting, so both sides must use the same name
    /// or admins stop receiving updates.
    /// </summary>
    public const string ObserverGroup = "UserPresenceObservers";

    private readonly IUserPresenceService presenceService;
    private readonly IOptionsSnapshot<ReportsConfigurationOptions> reportsOptions;

    public UserPresenceHub(
        IUserPresenceService presenceService,
        IOptionsSnapshot<ReportsConfigurationOptions> reportsOptions)
    {
        this.presenceService = presenceService;
        this.reportsOptions = reportsOptions;
    }

    public override async Task OnConnectedAsync()
    {
        if (!reportsOptions.Value.EnableUserPresence)
        {
            // A disabled setting also prevents an already connected client from
            // lingering or being counted as online until it reconnects.
            Context.Abort();
            return;
        }

        // The admin joins before its own connection is recorded, so it also receives the snapshot
        // that includes itself.
        if (Context.User?.IsInRole("Admin") == true)
            await Groups.AddToGroupAsync(Context.ConnectionId, ObserverGroup).ConfigureAwait(false);

        UserPresenceSnapshot snapshot = presenceService.Connected(GetCurrentUserId(), Context.ConnectionId);
        await Clients.Group(ObserverGroup).PresenceChanged(snapshot).ConfigureAwait(false);
        await base.OnConnectedAsync().ConfigureAwait(false);
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        // Skipped when the option is disabled, matching OnConnectedAsync, which records nothing in
        // that state.
        if (reportsOptions.Value.EnableUserPresence)
        {
            UserPresenceSnapshot snapshot = presenceService.Disconnected(GetCurrentUserId(), Context.ConnectionId);
            await Clients.Group(ObserverGroup).PresenceChanged(snapshot).ConfigureAwait(false);
        }
        await base.OnDisconnectedAsync(exception).ConfigureAwait(false);
    }

    public async Task Heartbeat()
    {
        if (!reportsOptions.Value.EnableUserPresence)
        {
            Context.Abort();
            return;
        }

        UserPresenceSnapshot snapshot = presenceService.Heartbeat(GetCurrentUserId(), Context.ConnectionId);
        await Clients.Group(ObserverGroup).PresenceChanged(snapshot).ConfigureAwait(false);
    }

    private string GetCurrentUserId()
    {
        return UserPresenceIdentity.GetUserId(Context.User);
    }
}
