/*
 * Declares Windows account checks by user name, admin seeding, domain user listing, and async bulk
 * creation of users with roles and an invitation email.
 */
using NorvaVel.Reports.Core.Models;

namespace NorvaVel.Reports.Core.Interfaces;

public interface IWindowsAuthenticationService
{
    bool Exists(string userName);
    bool IsAdmin(string userName);
    void SeedAdmin();
    IEnumerable<Item> GetDomainUsers();
    Task CreateUsersFromWindowsAccountAsync(IEnumerable<InviteEmail> windowsAccounts, string[] roles, string invitationEmail);
}
