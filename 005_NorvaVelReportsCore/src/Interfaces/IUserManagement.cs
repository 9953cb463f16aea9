/*
 * Declares async user administration, with each change returning a Result. UpdatePasswordAsync has
 * three overloads: a plain set, one with a forcePasswordChange flag, and one that also takes the
 * current password. CreateUserInvitationAccountAsync is a separate creation path from
 * CreateUserAsync.
 */
using NorvaVel.Reports.Core.Models;

namespace NorvaVel.Reports.Core.Interfaces
{
    public interface IUserManagement
    {
        Task<Result> CreateUserAsync(UserViewModel user);
        Task<IEnumerable<UserViewModel>> GetUsersAsync();

        Task<Result> UpdatePasswordAsync(string userId, string newPassword);
        Task<Result> UpdatePasswordAsync(string userId, string newPassword, bool forcePasswordChange);
        Task<Result> UpdatePasswordAsync(string userId, string currentPassord, string newPassword);
        Task<Result> DeleteUserAsync(string userId);
        Task<UserViewModel> GetUserAsync(string userId);
        Task<Result> UpdateUserAsync(UserViewModel user);
        Task<Result> CreateUserInvitationAccountAsync(UserViewModel user);
    }
}
