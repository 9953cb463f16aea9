/*
 * Declares the contract for connection profiles. Four async calls list the profiles in different
 * shapes. Synchronous calls fetch one profile by numeric id or by name, and add, update or delete
 * profiles. A second group reads and changes per-user private credentials.
 */
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Connections;

namespace NorvaVel.Reports.Core.Interfaces;

public interface IConnectionProfileService
{
    Task<IEnumerable<Item>> GetAvailableConnectionProfilesAsync();
    Task<IEnumerable<ConnectionProfileViewModel>> GetConnectionProfilesAsync();
    Task<IEnumerable<ConnectionProfileSelectionViewModel>> GetConnectionProfileSelectionsAsync();
    Task<IEnumerable<ConnectionProfileSummaryViewModel>> GetConnectionProfileSummariesAsync();
    ConnectionProfileViewModel GetConnectionProfile(int connectionProfileId);
    ConnectionProfileViewModel GetConnectionProfile(string connectionProfileName);
    string ResolveIP(ConnectionProfileViewModel viewModel);
    void AddConnectionProfiles(ConnectionProfileViewModel connectionProfile);
    void UpdateConnectionProfiles(ConnectionProfileViewModel connectionProfile);
    void DeleteConnectionProfiles(int connectionProfileId);
    Task<bool> UserHasPrivateConnectionsAsync(string userId);
    Task<IEnumerable<ConnectionPrivateViewModel>> GetUserPrivateConnectionsAsync(string userId);
    /// <summary>
    /// A private entry is addressed here by the pair of user id and profile id, while
    /// DeleteConnectionPrivate takes only the entry's own integer id.
    /// </summary>
    void UpdateConnectionPrivate(string userId, int connectionProfileId, string userName, string password);
    void DeleteConnectionPrivate(int id);
}
