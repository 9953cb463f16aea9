/*
 * Manages API key records in the database context. It lists keys with user names resolved through
 * the Identity user manager, looks keys up by name or id, adds, updates and deletes them, and
 * checks a presented key. Keys are stored only as lowercase hex SHA-512 digests: Add hashes the
 * plaintext before saving, and IsValidKey hashes the candidate the same way and compares the
 * strings, so both depend on ComputeSha512Hash. The entity holds the permission mask and key type
 * as nullable ints; they are converted to and from the ApiKeyPermission and ApiKeyType enums,
 * normalized by the policy classes on add and validated by them on update.
 */
using AutoMapper;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Database.Entities;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace NorvaVel.Reports.Services
{
    public class APIKeysService(WebReportsDatabaseContext dbContext, ILogger<APIKeysService> logger, IMapper mapper,
        IShortUrlService shortUrlService, UserManager<IdentityUser> userManager) : IAPIKeysService
    {
        private readonly WebReportsDatabaseContext dbContext = dbContext;
        private readonly ILogger<APIKeysService> logger = logger;
        private readonly IMapper mapper = mapper;
        private readonly IShortUrlService shortUrlService = shortUrlService;
        private readonly UserManager<IdentityUser> userManager = userManager;

        /// <summary>
        /// Loads every key, maps it, then fills in display names from a single user query built
        /// from the ids referenced as owner, creator or updater.
        /// </summary>
        public IEnumerable<APIKeysViewModel> GetAPIKeys()
        {
            var apiKeys = dbContext.APIKeys.ToList();
            var mapped = mapper.Map<IEnumerable<APIKeysViewModel>>(apiKeys).ToList();

            // Ids from three columns are pooled, blank ones dropped and duplicates removed, so a
            // user who both owns and created a key is requested once.
            var userIds = mapped.Select(v => v.CreatedBy).ToList();
            userIds.AddRange(mapped.Select(v => v.UpdatedBy).ToList());
            userIds.AddRange(mapped.Select(v => v.UserID).ToList());
            userIds = userIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().ToList();

            var users = userManager.Users.WhereEqualsAny(userIds, u => u.Id).ToList();
            // When no user matches, the name fields keep whatever the mapper produced instead of
            // being set to "N/A".
            if (users.Any())
            {
                mapped.ForEach(v =>
                {
                    v.UserName = users.FirstOrDefault(u => u.Id == v.UserID)?.UserName ?? "N/A";
                    v.CreatedByName = users.FirstOrDefault(u => u.Id == v.CreatedBy)?.UserName ?? "N/A";
                    // A key with no UpdatedBy shows an empty updater name, while an UpdatedBy id
                    // with no matching user shows "N/A".
                    v.UpdatedByName = string.IsNullOrEmpty(v.UpdatedBy) ? string.Empty : users.FirstOrDefault(u => u.Id == v.UpdatedBy)?.UserName ?? "N/A";
                });
            }

            return mapped;
        }

        public IdentityUser? GetUserAPI(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            var api = dbContext.APIKeys.FirstOrDefault(f => f.Name == name);
            return api == null ? null : userManager.Users.FirstOrDefault(u => u.Id == api.UserID);
        }

        /// <summary>
        /// The key name only decides whether a lookup happens at all; the user returned is matched
        /// by userN, not by the key's UserID.
        /// </summary>
        public IdentityUser? GetUserAPI(string name, string userN)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            var api = dbContext.APIKeys.FirstOrDefault(f => f.Name == name);
            return api == null ? null : userManager.Users.FirstOrDefault(u => u.UserName == userN);
        }

        public APIKeysViewModel? GetAPIKey(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            var key = dbContext.APIKeys.FirstOrDefault(f => f.Name == name);
            return key == null ? null : mapper.Map<APIKeysViewModel>(key);
        }

        /// <summary>
        /// Built by hand with ForEdit set and Key null, so the stored hash is not copied into the
        /// edit model.
        /// </summary>
        public APIKeysViewModel? GetAPIKey(int id)
        {
            var key = dbContext.APIKeys.FirstOrDefault(f => f.Id == id);
            return key == null ? null : new APIKeysViewModel
            {
                Id = key.Id,
                UserID = key.UserID,
                Name = key.Name,
                Description = key.Description,
                AllowedHosts = key.AllowedHosts,
                PermissionMask = key.PermissionMask.HasValue ? (ApiKeyPermission?)key.PermissionMask.Value : null,
                KeyType = key.KeyType.HasValue ? (ApiKeyType?)key.KeyType.Value : null,
                ForEdit = true,
                Key = null
            };
        }
        /// <summary>
        /// The record is found by Name, not Id, so this method cannot rename a key, and UserID and
        /// Key are left unchanged.
        /// </summary>
        public void Update(APIKeysViewModel model)
        {
            var key = dbContext.APIKeys.FirstOrDefault(f => f.Name == model.Name);
            if (key == null)
                throw new ArgumentException("Can't find API Key");

            key.UpdatedOn = model.UpdatedOn;
            key.UpdatedBy = model.UpdatedBy;
            key.Description = model.Description;
            key.AllowedHosts = model.AllowedHosts;
            // The stored int is turned back into the enum (null stays null) so the policy can
            // weigh the current mask against the requested one.
            var currentMask = key.PermissionMask.HasValue ? (ApiKeyPermission?)key.PermissionMask.Value : null;
            key.PermissionMask = (int?)ApiKeyPermissionPolicy.ValidateUpdate(currentMask, model.PermissionMask);
            var currentType = key.KeyType.HasValue ? (ApiKeyType?)key.KeyType.Value : null;
            key.KeyType = (int?)ApiKeyTypePolicy.ValidateUpdate(currentType, model.KeyType);
            dbContext.SaveChanges();
        }

        /// <summary>
        /// Empty input throws instead of returning false; an unknown name returns false; otherwise
        /// the candidate's hex digest must equal the stored string exactly.
        /// </summary>
        public bool IsValidKey(string name, string key)
        {
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(key))
                throw new ArgumentNullException("App Name or Key is missing");

            var result = dbContext.APIKeys.FirstOrDefault(k => k.Name == name);
            if (result == null)
                return false;

            var hashedKey = this.ComputeSha512Hash(key);
            return result.Key == hashedKey;
        }

        public string GetDefaultKey()
        {
            // Offered as a suggested plaintext key of 30 characters; it is hashed only when passed
            // to Add.
            return shortUrlService.GenerateRandomKeyString(30);
        }

        public void Add(APIKeysViewModel newKey)
        {
            if (newKey == null || string.IsNullOrEmpty(newKey.Key))
                throw new ArgumentNullException("Key is missing");

            // Type is normalized before the user id because NormalizeNewUserId takes the resolved
            // type, and the later .Value reads rely on these calls returning non-null values.
            newKey.PermissionMask = ApiKeyPermissionPolicy.NormalizeNewMask(newKey.PermissionMask);
            newKey.KeyType = ApiKeyTypePolicy.NormalizeNewType(newKey.KeyType);
            newKey.UserID = ApiKeyTypePolicy.NormalizeNewUserId(newKey.KeyType.Value, newKey.UserID);

            var mapped = mapper.Map<APIKeys>(newKey);
            mapped.PermissionMask = (int)newKey.PermissionMask.Value;
            mapped.KeyType = (int)newKey.KeyType.Value;
            // The plaintext is replaced by its digest before saving, so the original key cannot be
            // read back from the database.
            mapped.Key = ComputeSha512Hash(mapped.Key);

            dbContext.APIKeys.Add(mapped);
            dbContext.SaveChanges();
            logger.LogApplication($"APIKeysService | Adding new API Key: {mapped.Name}", "API");
        }

        /// <summary>
        /// A null or empty array is a no-op, and ids with no matching row are ignored.
        /// </summary>
        public void Delete(int[] ids)
        {

            if (ids == null || ids.Length == 0)
                return;

            var list = dbContext.APIKeys.WhereEqualsAny(ids, k => k.Id).ToList();

            if (list.Any())
            {
                dbContext.APIKeys.RemoveRange(list);
                dbContext.SaveChanges();
                // Only the first removed key's name is logged, even when several are deleted.
                logger.LogApplication($"APIKeysService | API Key has been deleted : {list.FirstOrDefault().Name}", "API");
            }
        }

        /// <summary>
        /// SHA-512 gives 64 bytes, each written as two lowercase hex digits, for a 128-character
        /// string; a byte of 10 becomes "0a".
        /// </summary>
        private string ComputeSha512Hash(string toHash)
        {
            StringBuilder hexHash = new StringBuilder();
            using (SHA512 sha512Hash = SHA512.Create())
            {
                byte[] result = sha512Hash.ComputeHash(Encoding.UTF8.GetBytes(toHash));
                for (int i = 0; i < result.Length; i++)
                {
                    hexHash.Append(result[i].ToString("x2"));
                }
                return hexHash.ToString();
            }
        }
    }
}
