/*
 * InitAsync returns a Result, and the other calls look up or sync users and roles by email.
 */
using NorvaVel.Reports.Core.Models;

namespace NorvaVel.Reports.Core.Interfaces;
public interface ISeedData
{
    Task<Result> InitAsync();
    IEnumerable<string> GetRolesFromOkta(string userEmail);
    void SyncUsersFromOkta();
    bool IsValidUser(string userEmail);
}
