/*
 * Declares API key management: list, add, update and delete keys by integer id, fetch a key by
 * name or id, validate a name and key pair, return a default key, and look up an IdentityUser by
 * name.
 */
using NorvaVel.Reports.Core.Models;
using Microsoft.AspNetCore.Identity;
using System.Collections.Generic;

namespace NorvaVel.Reports.Core.Interfaces
{
    public interface IAPIKeysService
    {
        IEnumerable<APIKeysViewModel> GetAPIKeys();
        bool IsValidKey(string name, string key);
        string GetDefaultKey();
        void Add(APIKeysViewModel newKey);
        void Delete(int[] ids);
        IdentityUser GetUserAPI(string name);
        IdentityUser GetUserAPI(string name, string userN);
        APIKeysViewModel GetAPIKey(string name);
        APIKeysViewModel GetAPIKey(int id);
        void Update(APIKeysViewModel model);
    }
}
