/*
 * Copies report schedules with their execution history, completed report storage and log rows from
 * a source WebReports database context into a target one, translating ids through the maps in
 * ImportMaps and recording each decision through AddDetail under jobId. Schedules are matched on
 * text, mapped assignment and mapped user; only unmatched ones are inserted, and their parameters
 * are re-encrypted once the new row has been saved. Completed report storages are matched by their
 * own id and updated in place, with the owner role taken from the target assignment and user-role
 * links added as needed. Logs are deduplicated by a key built from the mapped row.
 * ImportCompletedReportsAsync writes fallback owners into maps.UserIds, so later lookups through
 * that map see them.
 */
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using NorvaVel.Reports.Core;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Database.Entities;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace NorvaVel.Reports.Services;

/// <summary>
/// Imports WebReports settings from another WebReports reports database.
/// </summary>
public partial class WebReportsImportService : IWebReportsImportService
{
    /// <summary>
    /// Inserts each source schedule whose assignment maps and that has no match in the target,
    /// copying its fields and executions; existing matches are left untouched.
    /// </summary>
    private async Task ImportSchedulesAsync(
        WebReportsDatabaseContext sourceContext,
        WebReportsDatabaseContext targetContext,
        ImportMaps maps,
        ImportRegistrationState importState,
        Guid jobId)
    {
        // The target schedules are loaded once and grown as inserts happen, so matching runs in
        // memory against both stored and newly added schedules.
        var targetSchedules = await targetContext.ReportsSchedules
            .Include(s => s.Executions)
            .ToListAsync()
            .ConfigureAwait(false);
        var sourceSchedules = await sourceContext.ReportsSchedules
            .Include(s => s.Executions)
            .ToListAsync()
            .ConfigureAwait(false);
        var imported = 0;

        foreach (var sourceSchedule in sourceSchedules)
        {
            // A schedule cannot exist without its assignment, so an unmapped assignment skips the
            // whole schedule, executions included.
            if (!TryMapAssignmentId(sourceSchedule.AssignmentId, maps, out var targetAssignmentId))
            {
                AddDetail(jobId, $"Schedules | Skipped schedule '{sourceSchedule.Text}' ({sourceSchedule.Id}); assignment '{sourceSchedule.AssignmentId}' was not mapped.");
                continue;
            }

            // The result is not checked, so whatever targetUserId holds when no mapping exists
            // becomes part of the match key and is written to the schedule.
            TryMapString(maps.UserIds, sourceSchedule.UserId, out var targetUserId);

            // The match key is the triple (Text, mapped AssignmentId, mapped UserId); for example,
            // a source schedule "Daily" on source assignment 7 mapped to 12 matches a target
            // "Daily" on 12 for the same mapped user.
            var targetSchedule = targetSchedules.FirstOrDefault(s =>
                s.Text == sourceSchedule.Text &&
                s.AssignmentId == targetAssignmentId &&
                s.UserId == targetUserId);

            if (targetSchedule is null)
            {
                targetSchedule = new ReportSchedule();
                targetContext.ReportsSchedules.Add(targetSchedule);
                // Because new schedules join the lookup list, a second source schedule with the
                // same text, assignment and user is reported as existing and skipped.
                targetSchedules.Add(targetSchedule);
                AddDetail(jobId, $"Schedules | Inserted schedule '{sourceSchedule.Text}' ({sourceSchedule.Id}) for target assignment {targetAssignmentId}.");
            }
            else
            {
                // Existing schedules are not updated, so their parameters and execution history
                // stay as they are in the target.
                AddDetail(jobId, $"Schedules | Skipped existing schedule '{sourceSchedule.Text}' ({sourceSchedule.Id}) for target assignment {targetAssignmentId}.");
                continue;
            }

            targetSchedule.Text = sourceSchedule.Text;
            targetSchedule.Description = sourceSchedule.Description;
            targetSchedule.StartDate = sourceSchedule.StartDate;
            targetSchedule.EndDate = sourceSchedule.EndDate;
            targetSchedule.AllDay = sourceSchedule.AllDay;
            targetSchedule.RecurrenceRule = sourceSchedule.RecurrenceRule;
            targetSchedule.RecurrenceException = sourceSchedule.RecurrenceException;
            targetSchedule.AssignmentId = targetAssignmentId;
            targetSchedule.ActionType = sourceSchedule.ActionType;
            // Parameters are kept empty for the first save because re-encryption needs the target
            // schedule's id.
            targetSchedule.Parameters = null;
            targetSchedule.ExportFileType = sourceSchedule.ExportFileType;
            targetSchedule.UserId = targetUserId;
            targetSchedule.Emails = sourceSchedule.Emails;
            // Saving here persists the new row so targetSchedule.Id is final before it is passed
            // with the source id to ReEncryptScheduleParameters.
            await targetContext.SaveChangesAsync().ConfigureAwait(false);
            targetSchedule.Parameters = ReEncryptScheduleParameters(sourceSchedule.Parameters, sourceSchedule.Id, targetSchedule.Id, importState);
            if (targetSchedule.Parameters is { Length: > 0 })
            {
                AddDetail(jobId, $"Schedules | Re-encrypted parameters for schedule '{sourceSchedule.Text}' from source id {sourceSchedule.Id} to target id {targetSchedule.Id}.");
            }

            // Any executions already stored under the target id are removed, so the target history
            // ends up as an exact copy of the source list.
            var targetExecutions = await targetContext.ReportsSchedulesExecutions
                .Where(e => e.ReportScheduleId == targetSchedule.Id)
                .ToListAsync()
                .ConfigureAwait(false);
            targetContext.ReportsSchedulesExecutions.RemoveRange(targetExecutions);

            if (sourceSchedule.Executions != null)
            {
                // Only the timestamps are copied; each execution gets a new row tied to the target
                // schedule id.
                foreach (var execution in sourceSchedule.Executions)
                {
                    targetContext.ReportsSchedulesExecutions.Add(new ReportScheduleExecution
                    {
                        ReportScheduleId = targetSchedule.Id,
                        ExecutionStartedAt = execution.ExecutionStartedAt,
                        ExecutionEndedAt = execution.ExecutionEndedAt,
                        ExecutionFailedAt = execution.ExecutionFailedAt
                    });
                }
            }

            imported++;
        }

        // This save persists the re-encrypted parameters and the execution rows queued in the
        // loop.
        await targetContext.SaveChangesAsync().ConfigureAwait(false);
        AddDetail(jobId, $"Schedules inserted: {imported}");
    }

    /// <summary>
    /// Copies or repairs completed report storages: each needs a mapped report and assignment,
    /// takes its role from the target assignment, and may add user-role links for the owner and the
    /// importing user.
    /// </summary>
    private async Task ImportCompletedReportsAsync(
        WebReportsDatabaseContext sourceContext,
        WebReportsDatabaseContext targetContext,
        ImportMaps maps,
        ImportRegistrationState importState,
        Guid jobId,
        string? importingUserId)
    {
        // All storages, users, roles, assignments and user-role links are loaded up front; the
        // lists that change are kept in step with the context so later iterations see earlier
        // additions.
        var sourceStorages = await sourceContext.DataStorages.Include(d => d.Data).ToListAsync().ConfigureAwait(false);
        var targetStorages = await targetContext.DataStorages.Include(d => d.Data).ToListAsync().ConfigureAwait(false);
        var sourceUsers = await sourceContext.Users.ToListAsync().ConfigureAwait(false);
        var targetUsers = await targetContext.Users.ToListAsync().ConfigureAwait(false);
        var sourceRoles = await sourceContext.Roles.ToListAsync().ConfigureAwait(false);
        var targetRoles = await targetContext.Roles.ToListAsync().ConfigureAwait(false);
        var targetAssignments = await targetContext.AspNetViewRoles.ToListAsync().ConfigureAwait(false);
        var targetUserRoles = await targetContext.UserRoles.ToListAsync().ConfigureAwait(false);
        var imported = 0;
        var repaired = 0;
        var roleFallbacks = 0;
        var ownerRoleLinks = 0;
        var importingUserRoleLinks = 0;

        foreach (var sourceStorage in sourceStorages)
        {
            // Both the report and the assignment must map; either missing skips the storage.
            if (!maps.ReportIds.TryGetValue(sourceStorage.ReportViewId, out var targetReportId) ||
                !maps.AssignmentIds.TryGetValue(sourceStorage.ViewRolesId, out var targetViewRolesId))
            {
                AddDetail(jobId, $"Completed Reports | Skipped storage '{sourceStorage.Id}'; report '{sourceStorage.ReportViewId}' or assignment '{sourceStorage.ViewRolesId}' was not mapped.");
                continue;
            }

            var targetUserId = ResolveTargetUserId(sourceStorage.UserId, sourceUsers, targetUsers, maps);
            var targetRoleId = ResolveTargetRoleId(sourceStorage.RoleId, sourceRoles, targetRoles, maps);
            // A mapped assignment id may still be absent from the target rows, which is checked
            // separately below.
            var targetAssignment = targetAssignments.FirstOrDefault(a => a.Id == targetViewRolesId);
            if (targetAssignment is null)
            {
                AddDetail(jobId, $"Completed Reports | Skipped storage '{sourceStorage.Id}'; mapped assignment '{targetViewRolesId}' does not exist in the target.");
                continue;
            }

            // Falls back to the importing user only when the source had an owner, it could not be
            // resolved, and the importing user exists in the target.
            if (!string.IsNullOrWhiteSpace(sourceStorage.UserId) && string.IsNullOrWhiteSpace(targetUserId) && !string.IsNullOrWhiteSpace(importingUserId))
            {
                var importingUserExists = targetUsers.Any(u => u.Id == importingUserId);
                if (importingUserExists)
                {
                    targetUserId = importingUserId;
                    // Recording the fallback in maps.UserIds makes later lookups for the same
                    // source owner go through the map.
                    maps.UserIds[sourceStorage.UserId] = targetUserId;
                    AddDetail(jobId, $"Completed Reports | Storage '{sourceStorage.Id}' source owner '{sourceStorage.UserId}' was not mapped; using importing target user '{targetUserId}'.");
                }
            }

            // The mapped role is only compared for the log; the comparison ignores case, so
            // "Admin" and "admin" raise no message.
            if (!string.IsNullOrWhiteSpace(sourceStorage.RoleId) && !string.Equals(targetRoleId, targetAssignment.RoleId, StringComparison.OrdinalIgnoreCase))
            {
                AddDetail(jobId, $"Completed Reports | Storage '{sourceStorage.Id}' role mapped to '{targetRoleId ?? "N/A"}' but assignment {targetViewRolesId} uses role '{targetAssignment.RoleId}'; using assignment role.");
            }
            if (string.IsNullOrWhiteSpace(sourceStorage.RoleId) && !string.IsNullOrWhiteSpace(targetAssignment.RoleId))
            {
                AddDetail(jobId, $"Completed Reports | Storage '{sourceStorage.Id}' had no source role; using target assignment role '{targetAssignment.RoleId}'.");
            }

            // The stored role always comes from the target assignment, overriding whatever
            // ResolveTargetRoleId returned.
            targetRoleId = targetAssignment.RoleId;
            // A storage with neither an owner user nor an assignment role is skipped;
            // roleFallbacks counts these skips.
            if (string.IsNullOrWhiteSpace(targetRoleId) && string.IsNullOrWhiteSpace(targetUserId))
            {
                roleFallbacks++;
                AddDetail(jobId, $"Completed Reports | Skipped storage '{sourceStorage.Id}'; no target owner user or assignment role could be resolved.");
                continue;
            }
            AddDetail(jobId, $"Completed Reports | Storage '{sourceStorage.Id}' owner mapped to user '{targetUserId ?? "N/A"}' and role '{targetRoleId ?? "N/A"}'.");

            // Storage ids are copied from the source, so a rerun finds the earlier copy by id and
            // repairs it instead of inserting again.
            var targetStorage = targetStorages.FirstOrDefault(d => d.Id == sourceStorage.Id);
            var storageExisted = targetStorage != null;
            if (targetStorage is null)
            {
                targetStorage = new DataStorage
                {
                    Id = sourceStorage.Id,
                    Data = new DataContainer { Id = sourceStorage.Id }
                };
                targetContext.DataStorages.Add(targetStorage);
                targetStorages.Add(targetStorage);
            }
            else
            {
                repaired++;
                AddDetail(jobId, $"Completed Reports | Existing storage '{sourceStorage.Id}' found; repairing mapped user, role, report, and assignment IDs without overwriting stored output.");
            }

            // Metadata is overwritten on both new and existing storages, keeping ids consistent
            // with the current maps.
            targetStorage.ReportViewId = targetReportId;
            targetStorage.UserId = targetUserId;
            targetStorage.RoleId = targetRoleId;
            targetStorage.ViewRolesId = targetViewRolesId;
            targetStorage.ReportType = sourceStorage.ReportType;
            targetStorage.ExportFileType = sourceStorage.ExportFileType;
            targetStorage.CreationDate = sourceStorage.CreationDate;
            targetStorage.ShortURL = sourceStorage.ShortURL;
            targetStorage.StampHash = sourceStorage.StampHash;
            targetStorage.LastUsed = sourceStorage.LastUsed;

            // An existing storage loaded without a data row gets one with the same id.
            if (targetStorage.Data is null)
            {
                targetStorage.Data = new DataContainer { Id = targetStorage.Id };
            }

            // Source output and parameters are copied only when the target output is null or
            // empty, so stored output is never replaced; parameters follow the same rule.
            if (targetStorage.Data.Output is null || targetStorage.Data.Output.Length == 0)
            {
                targetStorage.Data.Output = ReEncryptStoredBytes(sourceStorage.Data?.Output, sourceStorage.Id, importState, "output");
                targetStorage.Data.Parameters = ReEncryptStoredBytes(sourceStorage.Data?.Parameters, sourceStorage.Id, importState, "parameters");
            }

            // Gives the owner the assignment role if no such link exists yet; adding to
            // targetUserRoles stops a second storage from inserting the same pair.
            if (!string.IsNullOrWhiteSpace(targetUserId) && !string.IsNullOrWhiteSpace(targetAssignment.RoleId) &&
                !targetUserRoles.Any(ur => ur.UserId == targetUserId && ur.RoleId == targetAssignment.RoleId))
            {
                var ownerRoleLink = new IdentityUserRole<string>
                {
                    UserId = targetUserId,
                    RoleId = targetAssignment.RoleId
                };
                targetContext.UserRoles.Add(ownerRoleLink);
                targetUserRoles.Add(ownerRoleLink);
                ownerRoleLinks++;
                AddDetail(jobId, $"Completed Reports | Added owner role link: user '{targetUserId}' to role '{targetAssignment.RoleId}' for storage '{sourceStorage.Id}'.");
            }

            // The importing user gets the same role link, but only if that user exists in the
            // target.
            if (!string.IsNullOrWhiteSpace(importingUserId) && !string.IsNullOrWhiteSpace(targetAssignment.RoleId) &&
                targetUsers.Any(u => u.Id == importingUserId) &&
                !targetUserRoles.Any(ur => ur.UserId == importingUserId && ur.RoleId == targetAssignment.RoleId))
            {
                var importingUserRoleLink = new IdentityUserRole<string>
                {
                    UserId = importingUserId,
                    RoleId = targetAssignment.RoleId
                };
                targetContext.UserRoles.Add(importingUserRoleLink);
                targetUserRoles.Add(importingUserRoleLink);
                importingUserRoleLinks++;
                AddDetail(jobId, $"Completed Reports | Added importing user role link: user '{importingUserId}' to role '{targetAssignment.RoleId}' for storage '{sourceStorage.Id}'.");
            }

            // The inserted count excludes repaired storages, which were counted earlier.
            if(!storageExisted)
            {
                imported++;
                AddDetail(jobId, $"Completed Reports | Inserted storage '{sourceStorage.Id}' for report '{targetReportId}', assignment {targetViewRolesId}.");
            }
        }

        // One save commits all storages, data rows and role links together.
        await targetContext.SaveChangesAsync().ConfigureAwait(false);
        AddDetail(jobId, $"Completed reports inserted: {imported}; existing completed reports repaired: {repaired}; owner role links inserted: {ownerRoleLinks}; importing user role links inserted: {importingUserRoleLinks}; role fallbacks used: {roleFallbacks}");
    }

    /// <summary>
    /// Appends source log rows with mapped user, connection profile and view ids, skipping any row
    /// whose key already exists in the target.
    /// </summary>
    private async Task ImportLogsAsync(
        WebReportsDatabaseContext sourceContext,
        WebReportsDatabaseContext targetContext,
        ImportMaps maps,
        Guid jobId)
    {
        var sourceLogs = await sourceContext.Logs.ToListAsync().ConfigureAwait(false);
        var targetLogs = await targetContext.Logs.ToListAsync().ConfigureAwait(false);
        // Keys come from existing target rows and are compared ordinally, so matching is exact and
        // case-sensitive.
        var targetLogKeys = new HashSet<string>(targetLogs.Select(BuildLogImportKey), StringComparer.Ordinal);
        var inserted = 0;
        var skipped = 0;

        foreach (var l in sourceLogs)
        {
            var userId = MapNullableString(maps.UserIds, l.UserId);
            var connectionProfileId = MapNullableInt(maps.ConnectionProfileIds, l.ConnectionProfileID);
            // An unmapped view id keeps its source value instead of becoming null.
            var viewId = MapNullableString(maps.ReportIds, l.ViewId) ?? l.ViewId;

            var row = new Log
            {
                TimeStamp = l.TimeStamp,
                ApplicationType = l.ApplicationType,
                ErrorType = l.ErrorType,
                Version = l.Version,
                Process = l.Process,
                MemoryUsage = l.MemoryUsage,
                AvailableMemory = l.AvailableMemory,
                UserId = userId,
                ErrorId = l.ErrorId,
                ConnectionProfileID = connectionProfileId,
                ViewId = viewId,
                Message = l.Message,
                Exception = l.Exception
            };

            // The key is built from the mapped row, so it is comparable with keys of rows already
            // in the target.
            var key = BuildLogImportKey(row);
            if (targetLogKeys.Contains(key))
            {
                skipped++;
                continue;
            }

            targetContext.Logs.Add(row);
            // Adding the key also stops duplicate rows within the source from being inserted
            // twice.
            targetLogKeys.Add(key);
            inserted++;
        }

        await targetContext.SaveChangesAsync().ConfigureAwait(false);
        AddDetail(jobId, $"Logs inserted: {inserted}; existing logs skipped: {skipped}");
    }

}
