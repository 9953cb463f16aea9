/*
 * Declares per-user presence tracking keyed by user and connection identifiers. Connect,
 * disconnect and heartbeat calls each return a UserPresenceSnapshot, alongside a tracking start
 * time and Clear.
 */
namespace NorvaVel.Reports.Web.Services;

public interface IUserPresenceService
{
    DateTimeOffset TrackingStartedUtc { get; }
    UserPresenceSnapshot Connected(string userId, string connectionId);
    UserPresenceSnapshot Disconnected(string userId, string connectionId);
    UserPresenceSnapshot Heartbeat(string userId, string connectionId);
    UserPresenceSnapshot GetSnapshot(string userId);
    void Clear();
}
