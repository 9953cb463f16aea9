/*
 * Declares how connection profiles, given as integer ids, are assigned to a role and user, removed
 * from a role and user or from a user alone, and listed per role asynchronously.
 */
using NorvaVel.Reports.Core.Models.Connections;
using System.Collections.Generic;

namespace NorvaVel.Reports.Core.Interfaces
{
    public interface IConnectionProfileRoleService
    {
        void AssignConnectionProfileToRole(string roleId, string userId ,int[] selectedProfilesIds);
        void DeleteConnectionProfileFromRole(string roleId, string userId);
        void DeleteConnectionProfileFromUser(string userId);
        System.Threading.Tasks.Task<IEnumerable<ConnectionProfileViewModel>> GetConnectionProfileInRole(string roleId);
    }
}
