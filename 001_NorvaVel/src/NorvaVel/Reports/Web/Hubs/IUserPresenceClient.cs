/*
 * Declares one asynchronous client callback that receives a UserPresenceSnapshot describing
 * presence.
 */
using NorvaVel.Reports.Web.Services;

namespace NorvaVel.Reports.Web.Hubs;

public interface IUserPresenceClient
{
    Task PresenceChanged(UserPresenceSnapshot presence);
}
