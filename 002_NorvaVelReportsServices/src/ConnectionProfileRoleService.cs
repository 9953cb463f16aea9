/*
 * Reads and edits the rows that link connection profiles to a role and user in the reports
 * database. Listing maps every profile to a view model and flags the ones linked to the given
 * role. Assigning replaces a role-and-user's link set in one save. The delete methods remove links
 * by role and user, or by user alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models.Connections;
using NorvaVel.Reports.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorvaVel.Reports.Services
{
    public class ConnectionProfileRoleService : IConnectionProfileRoleService
    {
        private readonly WebReportsDatabaseContext dbContext;
        private readonly ILogger<ConnectionProfileRoleService> logger;
        private readonly IMapper mapper;

        public ConnectionProfileRoleService(WebReportsDatabaseContext dbContext, ILogger<ConnectionProfileRoleService> logger, IMapper mapper)
        {
            this.dbContext = dbContext;
            this.logger = logger;
            this.mapper = mapper;
        }

        public async Task<IEnumerable<ConnectionProfileViewModel>> GetConnectionProfileInRole(string roleId)
        {
            // Both tables are loaded whole and matched in memory, not filtered in the query.
            var connections = await dbContext.ConnectionProfiles.AsQueryable().ToListAsync().ConfigureAwait(false);
            var connectionsProfileRoles = await dbContext.ConnectionProfilesRoles.AsQueryable().ToListAsync().ConfigureAwait(false);
            var connectionProfilesVm = mapper.Map<IEnumerable<ConnectionProfileViewModel>>(connections);

            foreach (var connectionProfileVm in connectionProfilesVm)
            {
                // A profile is flagged when any link row matches both its id and roleId, whatever
                // that row's user. For example, a row (profile 3, role "admin") flags profile 3
                // only for roleId "admin".
                connectionProfileVm.IsInRole = connectionsProfileRoles.Any(c => c.ConnectionProfileId == connectionProfileVm.ConnectionProfileId && c.RoleId == roleId);
            }

            return connectionProfilesVm;
        }

        public void AssignConnectionProfileToRole(string roleId, string userId, int[] selectedProfilesIds)
        {
            if (roleId == null)
            {
                throw new ArgumentException("RoleId is missing");
            }

            // Existing links are queued for removal before the new ones are added, and one
            // SaveChanges writes both, so the call replaces the set rather than adding to it.
            var roleProfiles = dbContext.ConnectionProfilesRoles.Where(c => c.RoleId == roleId && c.UserId == userId)?.ToList();

            if (roleProfiles != null && roleProfiles.Any())
            {
                dbContext.RemoveRange(roleProfiles);
            }

            // Each id becomes a new link; an empty array leaves the role and user with no links.
            foreach (var selectedProfileId in selectedProfilesIds)
            {
                dbContext.Add(new Database.Entities.ConnectionProfileRole
                {
                    RoleId = roleId, UserId = userId, ConnectionProfileId = selectedProfileId
                });
            }

            dbContext.SaveChanges();
        }

        public void DeleteConnectionProfileFromRole(string roleId, string userId)
        {
            if (roleId == null)
            {
                throw new ArgumentException("RoleId is missing");
            }

            var roleProfiles = dbContext.ConnectionProfilesRoles.Where(c => c.RoleId == roleId && c.UserId == userId)?.ToList();

            // SaveChanges runs only when matching rows exist.
            if (roleProfiles != null && roleProfiles.Any())
            {
                dbContext.RemoveRange(roleProfiles);
                dbContext.SaveChanges();
            }
        }

        public void DeleteConnectionProfileFromUser(string userId)
        {
            if (userId == null)
            {
                throw new ArgumentException("UserId is missing");
            }

            // Matches on userId alone, so this user's links under every role are removed.
            var roleProfiles = dbContext.ConnectionProfilesRoles.Where(c=>c.UserId == userId)?.ToList();

            if (roleProfiles != null && roleProfiles.Any())
            {
                dbContext.RemoveRange(roleProfiles);
                dbContext.SaveChanges();
            }
        }
    }
}
