/*
 * Works out which reports a user may run and manages report assignments, which are rows that link
 * a report view, a role, a connection profile and a report type, using the EF Core context. User
 * lookups mostly go through GetReportsAssignmentsForUserAsync, which reads the user's role ids and
 * then loads the assignments for those roles along with their connection, role and report.
 * CreateReportItems then turns those rows into ReportItem records and drops duplicates.
 * GetReportAsync and GetDefaultReportType filter that list, while GetRights queries role and type
 * joins directly. The management methods add, delete and update assignments and reports, removing
 * dependent data storages and a cached parameter list first. Several methods block on async calls
 * with GetAwaiter().GetResult().
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Database.Entities;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace NorvaVel.Reports.Services;

/// <summary>
/// One injected context is shared by every method. Each mutating method stages its removals or
/// additions and commits them in a single SaveChanges call, so the changes from one call are saved
/// together.
/// </summary>
public class AvailableReportsService : IAvailableReports
{
    private readonly WebReportsDatabaseContext dbContext;
    private readonly ILogger<AvailableReportsService> logger;
    private readonly UserManager<IdentityUser> userManager;
    /// <summary>
    /// Within this class the cache is only read and cleared, under the key "PARAMTERS_" plus the
    /// report name, when a report is deleted.
    /// </summary>
    private readonly IMemoryCache cache;

    public AvailableReportsService(
        WebReportsDatabaseContext dbContext,
        UserManager<IdentityUser> userManager,
        ILogger<AvailableReportsService> logger,
        IMemoryCache cache)
    {
        this.dbContext = dbContext;
        this.logger = logger;
        this.userManager = userManager;
        this.cache = cache;
    }

    /// <summary>
    /// Checks if a role is assigned to any reports
    /// </summary>
    /// <param name="roleId">The ID of the role to check</param>
    /// <returns>True if the role is assigned to one or more reports, false otherwise</returns>
    public bool IsRoleAssignedToReports(string roleId)
    {
        // A null or empty role id returns false without querying the database.
        if (string.IsNullOrEmpty(roleId))
            return false;
            
        return dbContext.AspNetViewRoles.Any(a => a.RoleId == roleId);
    }

    public async Task<ReportItem> GetReportAsync(ReportItem reportQuery) 
    {

        // Role data is included only when the query names a role. Without a role,
        // CreateReportItems keeps one item per name, connection, view and type, however many of
        // the user's roles grant it.
        var reports = await GetReportsAssignmentsAsync(reportQuery.UserId, !string.IsNullOrEmpty(reportQuery.RoleId));
        // The user is looked up only for the log entry (its name and id); it may be null.
        var user = userManager.FindByIdAsync(reportQuery.UserId).GetAwaiter().GetResult();
        ReportItem report = null;
        // With no role in the query, the first assignment matching name, connection, view and type
        // is enough. With a role, that role must also match, so a user holding the report only
        // through another role is refused.
        if (string.IsNullOrEmpty(reportQuery.RoleId))
            report = reports.FirstOrDefault(r => r.Name == reportQuery.Name && r.ConnectionId == reportQuery.ConnectionId &&
            r.ViewId == reportQuery.ViewId && r.Type == reportQuery.Type);
        else
            report = reports.FirstOrDefault(r => r.Name == reportQuery.Name && 
            r.ConnectionId == reportQuery.ConnectionId && r.RoleId == reportQuery.RoleId &&
            r.ViewId == reportQuery.ViewId && r.Type == reportQuery.Type);
        
        if (report == null) 
        {

            logger.LogApplication($"User: {user?.UserName} does not have permission to execute the report {reportQuery.Name}, connection {reportQuery.ConnectionId}, role {reportQuery.Role}.",
                appType: "Background",
                userId:user?.Id);
            // A missing match is signalled by throwing, so callers never receive null from this
            // method.
            throw new ArgumentNullException("You do not have rights to execute report");
        }

        return report;

    }

    /// <summary>
    /// Lists every report with only Id (set to the ViewId) and Name filled in. If the table is
    /// empty, the result is an empty list.
    /// </summary>
    public async Task<IEnumerable<ReportItem>> GetReportsNamesAsync() 
    {
        List<Report> reports = await dbContext.Reports.AsQueryable().ToListAsync().ConfigureAwait(false);
        List<ReportItem> reportNames = new List<ReportItem>();
        if(reports.Any()) 
        {
            foreach ( Report report in reports)
            {
                reportNames.Add(new ReportItem()
                {
                    Id = report.ViewId,
                    Name = report.Name,
                });
            }
        }
            

        return reportNames;
    }

    /// <summary>
    /// Returns the report type the user can run this report with, or null if the user is unknown,
    /// has no roles, or has no matching assignment.
    /// </summary>
    public string GetDefaultReportType(ReportItem reportQuery) 
    {

        // Roles must be included here, because the filter below compares r.Role, and without roles
        // CreateReportItems leaves Role unset and nothing would match.
        var reports = GetReportsAssignmentsAsync(reportQuery.UserId).GetAwaiter().GetResult();
        var user = userManager.FindByIdAsync(reportQuery.UserId).GetAwaiter().GetResult();
        if (user == null) return null;

        // GetRolesAsync yields role names, so the match is on assignment role names rather than
        // role ids.
        var userRoles = userManager.GetRolesAsync(user).GetAwaiter().GetResult().ToList();
        if (!userRoles.Any()) return null;

        var report = reports.Where(r => r.Name == reportQuery.Name && r.ConnectionId == reportQuery.ConnectionId &&
            userRoles.Contains(r.Role) && r.ViewId == reportQuery.ViewId).ToList();

        if (!report.Any()) return null;

        // When several types are allowed, the first one in assignment load order wins. For
        // example, rows of Visualize, Detail Grid and Visualize give Visualize.
        return report.Select(r => r.Type).Distinct().ToList().FirstOrDefault();
    }

    /// <summary>
    /// Loads one assignment by its numeric id with its connection, role and report, so the name
    /// fields below can be read. It returns null if the id does not exist.
    /// </summary>
    public ReportItem GetReportAssignments(int assigmentId) 
    {
        var assignment = dbContext.AspNetViewRoles
            .Include(a => a.ConnectionProfile)
            .Include(a => a.Role)
            .Include(a => a.Report)
            .Where(r => r.Id == assigmentId).FirstOrDefault();
        if (assignment == null) return null;

        return new ReportItem()
            {
                Id = assignment.Id.ToString(),
                Name = assignment.Report.Name,
                ViewId = assignment.ViewId,
                ConnectionName = assignment.ConnectionProfile.ProfileName,
                ConnectionId = assignment.ConnectionProfileId.ToString(),
                Role = assignment.Role.Name,
                RoleId = assignment.RoleId,
                Type = assignment.ReportType,
                Expiration = assignment.Expiration
            };
    }

    /// <summary>
    /// Get the role executing rights for a report
    /// </summary>
    /// <param name="reportId">The unique ID of the report.</param>
    /// <param name="userId">The unique ID of the user requesting execution rights.</param>
    /// <param name="storageId">The unique ID of the storage. If the ID is provided then 
    /// this method will check the reports "save" option.</param>
    public ExecutionRights GetRights(string reportId, string userId, string storageId = null)
    {
        // Starts with only ReportId set, and an unknown user gets it back in that state.
        var rights = new ExecutionRights() { ReportId = reportId };

        // Get the IdentityUser
        var user = userManager.FindByIdAsync(userId).GetAwaiter().GetResult();
        if (user == null)
        {
            return rights;
        }
        // Get all user roles for the report
        var userReportRights = (from assignment in dbContext.AspNetViewRoles
                               join userRole in dbContext.UserRoles on assignment.RoleId equals userRole.RoleId
                               where assignment.ViewId == reportId && userRole.UserId == userId
                               select assignment.ReportType).ToList();

        // Set the role execution rights
        rights.Details = userReportRights.Any(ur => ur == "Detail Grid");
        // Each flag needs an exact string match on the type. For example, a user whose roles grant
        // "Visualize" and "Detail Grid" gets Visualize and Details set and the other two left
        // false.
        rights.Summary = userReportRights.Any(ur => ur == "Summary Grid");
        rights.Visualize = userReportRights.Any(ur => ur == "Visualize");
        rights.Finished = userReportRights.Any(ur => ur == "Finished Report");

        // The second check is to see if the user is an admin
        // This will allow the users to replace.
        if (!string.IsNullOrEmpty(storageId))
        {
            // Being an admin here means holding at least one role named exactly "Admin" or
            // "RoleAdmin".
            var isAdmin = (from userRole in dbContext.UserRoles
                          join role in dbContext.Roles on userRole.RoleId equals role.Id
                          where userRole.UserId == userId && (role.Name == "Admin" || role.Name == "RoleAdmin")
                          select role.Id).Any();
            // Check ownership of the data, if the userId matches the storage user Id
            // then they can save over a report. 
            var hasOwnership = dbContext.DataStorages.Any(r => r.Id == storageId && r.UserId == user.Id && string.IsNullOrEmpty(r.RoleId));

            // Re-execution is allowed for admins, or for the user who owns a storage row that has
            // an empty RoleId.
            rights.ReExcute = isAdmin || hasOwnership;
        }
        else rights.ReExcute = false;

        return rights;
    }

    /// <summary>
    /// Returns a materialized list, so callers can enumerate it several times without new queries.
    /// </summary>
    public async Task<IEnumerable<ReportItem>> GetReportsAssignmentsAsync(string userId, bool includeRoles = true)
    {
        var assignments = await GetReportsAssignmentsForUserAsync(userId).ConfigureAwait(false);
        return CreateReportItems(includeRoles, assignments).ToList();
    }

    /// <summary>
    /// Unlike GetReportAsync, this matches the connection by profile name rather than id and
    /// returns the first match in load order. It returns null when nothing matches or the user has
    /// no assignments.
    /// </summary>
    public async Task<ReportItem> FindReportAssignmentsAsync(string userId, string name, string connName, string type)
    {
        var assignments = await GetReportsAssignmentsForUserAsync(userId).ConfigureAwait(false);
        if (!assignments.Any()) return null;

        var tmp = assignments.FirstOrDefault(a => a.Report.Name == name && a.ConnectionProfile.ProfileName == connName && a.ReportType == type);
        if(tmp == null) return null;
        return new ReportItem()
        {
            Id = tmp.Id.ToString(),
            Name = tmp.Report.Name,
            ViewId = tmp.ViewId,
            ConnectionName = tmp.ConnectionProfile.ProfileName,
            ConnectionId = tmp.ConnectionProfileId.ToString(),
            Role = tmp.Role.Name,
            RoleId = tmp.RoleId,
            Type = tmp.ReportType,
            Expiration = tmp.Expiration
        };
    }

    /// <summary>
    /// Both an unknown user and a user without roles produce an empty list rather than null, so
    /// callers can use Any or LINQ on the result directly.
    /// </summary>
    private async Task<List<AspNetViewRoles>> GetReportsAssignmentsForUserAsync(string userId)
    {
        var user = await userManager.FindByIdAsync(userId).ConfigureAwait(false);

        if (user == null) return new List<AspNetViewRoles>();

        var userRoles =  await dbContext.UserRoles.Where(ur => ur.UserId == userId).Select(ur => ur.RoleId).ToArrayAsync().ConfigureAwait(false);
        if(userRoles == null || !userRoles.Any()) return new List<AspNetViewRoles>();

        // The navigation properties are loaded because CreateReportItems and
        // FindReportAssignmentsAsync read Report.Name, ConnectionProfile and Role from every row.
        return await dbContext.AspNetViewRoles
            .Include(a => a.ConnectionProfile)
            .Include(a => a.Role)
            .Include(a => a.Report)
            .WhereEqualsAny(userRoles, a => a.RoleId)
            .ToListAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Same projection as the per-user version, but across every assignment in the table, with no
    /// role filter.
    /// </summary>
    public IEnumerable<ReportItem> GetAllReportsAssignments(bool includeRoles = true)
    {
        var assignments = dbContext.AspNetViewRoles
            .Include(a => a.ConnectionProfile)
            .Include(a => a.Role)
            .Include(a => a.Report).ToList();
        return CreateReportItems(includeRoles, assignments);
    }

    /// <summary>
    /// Flattens assignment rows into items and keeps only the first row for each key. The key is
    /// name, connection, role, view and type when roles are included, and the same without role
    /// otherwise. For example, if "Sales" on connection 3 as Visualize is granted to roles A and B,
    /// the first mode gives two items and the second gives one, whose Id and Expiration come from
    /// whichever row was loaded first.
    /// </summary>
    private IEnumerable<ReportItem> CreateReportItems(bool includeRoles, List<AspNetViewRoles> assignments)
    {
        var reports = new List<ReportItem>();
        if(includeRoles)
        {
            foreach(var assignment in assignments)
            {
                if(!reports.Any(r => 
                    r.Name == assignment.Report.Name && 
                    r.ConnectionId == assignment.ConnectionProfile.ConnectionProfileId.ToString() && r.RoleId == assignment.Role.Id &&
                    r.ViewId == assignment.ViewId && r.Type == assignment.ReportType)
                ) 
                reports.Add(new ReportItem()
                {
                    Id = assignment.Id.ToString(),
                    Name = assignment.Report.Name,
                    ViewId = assignment.ViewId,
                    ConnectionName = assignment.ConnectionProfile.ProfileName,
                    ConnectionId = assignment.ConnectionProfileId.ToString(),
                    IsConnectionPrivate = assignment.ConnectionProfile.IsPrivate,
                    Role = assignment.Role.Name,
                    RoleId = assignment.RoleId,
                    Expiration = assignment.Expiration,
                    Type = assignment.ReportType,
                    Category = assignment.Report?.Category,
                    Description = assignment.Report?.Description
                });
            }
        } 
        else 
        {
            // Role and RoleId are left unset in this branch, which matters to callers that filter
            // on role.
            foreach (var assignment in assignments)
            {
                if (!reports.Any(r => 
                    r.Name == assignment.Report.Name && 
                    r.ConnectionId == assignment.ConnectionProfile.ConnectionProfileId.ToString() &&
                    r.ViewId == assignment.ViewId && 
                    r.Type == assignment.ReportType)
                )
                reports.Add(new ReportItem()
                {
                    Id = assignment.Id.ToString(),
                    Name = assignment.Report.Name,
                    ViewId = assignment.ViewId,
                    ConnectionName = assignment.ConnectionProfile.ProfileName,
                    ConnectionId = assignment.ConnectionProfileId.ToString(),
                    IsConnectionPrivate = assignment.ConnectionProfile.IsPrivate,
                    Expiration = assignment.Expiration,
                    Type = assignment.ReportType,
                    Category = assignment.Report?.Category,
                    Description = assignment.Report?.Description
                });
            }
        }
        return reports;
    }

    /// <summary>
    /// Deletes the assignments with the given ids and every data storage row pointing at them
    /// through ViewRolesId, committing both in one SaveChangesAsync. Ids that match nothing are
    /// ignored, and if none match, nothing is changed but Success is still returned.
    /// </summary>
    public async Task<Result> DeleteReportsAssignments(int[] ids)
    {
        try
        {
            var assignments = dbContext.AspNetViewRoles.AsQueryable().WhereEqualsAny(ids, r => r.Id).ToList();
            if(assignments.Any()) 
            {
                // Uses the ids actually found rather than the input array, so only storages of
                // existing assignments are collected.
                var deleteRoleIds = assignments.Select(r => r.Id).ToArray();
                var assocStorageItems = dbContext.DataStorages.AsQueryable().WhereEqualsAny(deleteRoleIds, r => r.ViewRolesId).ToList();

                if(assocStorageItems.Any()) 
                {
                    // Delete the reports
                    dbContext.DataStorages.RemoveRange(assocStorageItems);
                }

                // Delete the report assignment
                dbContext.AspNetViewRoles.RemoveRange(assignments);

                await dbContext.SaveChangesAsync().ConfigureAwait(false);
            }
           
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error: |ManagementService| : " + ex.Message);
            return Result.Failure(ex.Message);
        }

        return Result.Success("Reports assignments and related Completed Reports deleted successfully");
    }

    /// <summary>
    /// Adds one row for every combination of report, non-empty connection, role and type. For
    /// example, 2 reports × 2 connections × 1 role × 3 types gives 12 rows, saved in one
    /// SaveChangesAsync call.
    /// </summary>
    public async Task<Result> AddReportAssignment(ReportItem assignment)
    {
        try
        {
            // The Names array is used when it has entries, otherwise the single Name if it is not
            // blank. Blank and repeated names are then removed, so ["A", " ", "A"] becomes ["A"].
            string[] reportNames = assignment.Names != null && assignment.Names.Any()
                ? assignment.Names
                : !string.IsNullOrWhiteSpace(assignment.Name)
                    ? new[] { assignment.Name }
                    : Array.Empty<string>();
            reportNames = reportNames.Where(name => !string.IsNullOrWhiteSpace(name)).Distinct().ToArray();

            var reports = dbContext.Reports.WhereEqualsAny(reportNames, r => r.Name).ToList();
            // Refuses the whole request if any named report is missing. If no names were given,
            // nothing is added and Success is still returned.
            if (reportNames.Any() && reports.Count != reportNames.Length)
            {
                return Result.Failure("One or more selected reports could not be found.");
            }

            if (reports.Any())
            {
                foreach (var report in reports)
                {
                    foreach (var connection in assignment.Connections)
                    {
                        if (!string.IsNullOrEmpty(connection))
                        {
                            foreach (var role in assignment.Roles)
                            {
                                foreach (var type in assignment.Types)
                                {
                                    dbContext.AspNetViewRoles.Add(new AspNetViewRoles()
                                    {
                                        ConnectionProfileId = Convert.ToInt32(connection),
                                        RoleId = role,
                                        ReportType = type.Trim(),
                                        ViewId = report.ViewId,
                                        Expiration = assignment.Expiration
                                    });
                                }
                            }
                        }
                    }
                }

                await dbContext.SaveChangesAsync().ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // A database error whose inner message names this unique index is reported as a
            // duplicate combination. Any other error passes its own message through.
            var message = ex.InnerException?.Message
                .Contains("IX_AspNetViewRoles_ViewId_RoleId_ConnectionProfileId_ReportType") ?? false
                    ? "Cannot insert duplicate combination of Reports, Connection Profile, Role and Report Type."
                    : ex.Message;

            logger.LogError(ex, "Error: |ManagementService| : " + message);
            return Result.Failure(message);
        }

        return Result.Success("Report assignment added successfully");
    }

    /// <summary>
    /// Lists every report with how many assignments and data storages refer to its ViewId. It
    /// returns an empty list when there are no reports and null when an exception occurs.
    /// </summary>
    public async Task<IEnumerable<ReportManagement>> GetReportsManagementAsync() 
    {
        // Get the reports
        try 
        {
            var reports = await dbContext.Reports.AsQueryable().ToListAsync().ConfigureAwait(false);
            if(reports.Any()) 
            {
                var reportsMgmt = new List<ReportManagement>();
                // Get the number of report that are being used
                var reportStoree = dbContext.DataStorages.AsQueryable().Select(d => new { reportId = d.ReportViewId}).ToList();
                var reportAssigned = dbContext.AspNetViewRoles.AsQueryable().Select(d => new { reportId = d.ViewId}).ToList();
                foreach(var report in reports) 
                {
                    reportsMgmt.Add(new ReportManagement() { 
                        ViewId = report.ViewId,
                        Category = report.Category,
                        Description = report.Description,
                        Name = report.Name,
                        UseInAssignments = reportAssigned.Count(a => a.reportId == report.ViewId),
                        UseInStorages = reportStoree.Count(a => a.reportId == report.ViewId)
                    });
                }
                return reportsMgmt;
            }
            return new List<ReportManagement>();
        } catch (Exception ex) {

            logger.LogError(ex, "Error: |ManagementService| : " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Removes a report along with its data storages, its assignments and its cached parameter
    /// list, then commits all database removals in one SaveChanges. An unknown key does nothing,
    /// and errors are logged and not passed to the caller.
    /// </summary>
    public void DeleteReportsManagement(string key) 
    {

        try
        {
            var report = dbContext.Reports.FirstOrDefault(r => r.ViewId == key);

            if (report != null)
            {
                // First remove all the data storages
                var storages = dbContext.DataStorages.AsQueryable().Where(d => d.ReportViewId == key).ToList();
                if (storages.Any())
                {
                    dbContext.DataStorages.RemoveRange(storages);
                }
                // Next, remove all the report assignments
                var assignments = dbContext.AspNetViewRoles.AsQueryable().Where(d => d.ViewId == key).ToList();
                if (assignments.Any())
                {
                    dbContext.AspNetViewRoles.RemoveRange(assignments);
                }

                // The cache entry is keyed by report name, so it has to be read here from the
                // loaded report before that report is removed.
                var cacheKey = "PARAMTERS_" + report.Name;
                if (cache.Get<List<Parameter>>(cacheKey) != null)
                {
                    cache.Remove(cacheKey);
                }

                // Finally, remove the report
                dbContext.Reports.Remove(report);

                dbContext.SaveChanges();
            }

        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error: |ManagementService| : " + ex.Message);
        }
    }

    public string GetReportInfo(string key) 
    {
        var report = dbContext.Reports.FirstOrDefault(r => r.ViewId == key);
        // An unknown key still yields the string, with empty Name, Description and Category.
        return $"ID:{key}, Name: {report?.Name}, Description: {report?.Description}, Category: {report?.Category}";
    }

    /// <summary>
    /// Only Category and Description are copied from the input. Name and ViewId stay as stored, an
    /// unknown ViewId is ignored, and errors are logged only.
    /// </summary>
    public void UpdateReportsManagement(ReportManagement value)
    {

        try
        {
            var report = dbContext.Reports.FirstOrDefault(r => r.ViewId == value.ViewId);
            if (report != null)
            { 
                report.Category = value.Category;
                report.Description = value.Description;
                dbContext.SaveChanges();
            }

        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error: |ManagementService| : " + ex.Message);
        }
    }
}
