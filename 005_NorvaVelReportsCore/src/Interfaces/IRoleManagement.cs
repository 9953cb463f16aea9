/*
 * Declares async role administration. Deletion works by role or by role name, GetUsersInRole may
 * return null, and AssignUsersToRole takes a role id with an array of user ids.
 */
using NorvaVel.Reports.Core.Models;

namespace NorvaVel.Reports.Core.Interfaces
{
    public interface IRoleManagement
    {
        Task<Result> CreateRoleAsync(string role);
        Task<IEnumerable<RoleViewModel>> GetRolesAsync();
        Task<Result> DeleteRoleAsync(string role);
        Task<Result> DeleteRoleByNameAsync(string role);
        Task<IEnumerable<UserViewModelForRoles>?> GetUsersInRole(string role);
        Task AssignUsersToRole(string roleId, string[] selectedUsersIds);
    }
}
