/*
 * Copies roles, users, connection profiles, configuration settings, the email profile, reports,
 * report assignments and statistics from a source database context into this one, merging with
 * rows already here instead of replacing them. The steps talk to each other through ImportMaps:
 * the role, user, connection profile, report and assignment id maps that earlier steps fill are
 * what later steps use to rewrite foreign keys. Roles and users must therefore be mapped before
 * profile links, and reports, roles and profiles before assignments. Stored secrets are decrypted
 * with the source registration key held in ImportRegistrationState and encrypted again with this
 * installation's key, bound to the id of the row they now sit in. Every step writes skip reasons
 * and totals to the job log under jobId.
 */
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Database.Entities;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace NorvaVel.Reports.Services;

/// <summary>
/// The import steps of roles, users, connection profiles, configuration settings, email, reports,
/// report assignments and statistics. Each step maps the source rows to the rows this database
/// already holds and inserts the others, recording in ImportMaps the ids that later steps need.
/// </summary>
public partial class WebReportsImportService : IWebReportsImportService
{
    private async Task ImportRolesAsync(
        WebReportsDatabaseContext sourceContext,
        WebReportsDatabaseContext targetContext,
        ImportMaps maps,
        Guid jobId)
    {
        // Both role tables are read whole into memory, and every match in this step is made
        // against these lists, not against the database.
        var sourceRoles = await sourceContext.Roles.ToListAsync().ConfigureAwait(false);
        var targetRoles = await targetContext.Roles.ToListAsync().ConfigureAwait(false);
        var imported = 0;

        foreach (var sourceRole in sourceRoles)
        {
            // A non-null result means the source role already has a counterpart here, so nothing
            // is inserted and this step writes no RoleIds entry for it.
            var targetRoleId = ResolveTargetRoleId(sourceRole.Id, sourceRoles, targetRoles, maps);
            if (targetRoleId is not null)
            {
                AddDetail(jobId, $"Roles | Skipped existing role '{sourceRole.Name}' mapped to target role '{targetRoleId}'.");
                continue;
            }

            // A new role keeps its source id, as completed reports keep theirs.
            var targetRole = new IdentityRole
            {
                Id = sourceRole.Id,
                Name = sourceRole.Name,
                NormalizedName = sourceRole.NormalizedName,
                ConcurrencyStamp = sourceRole.ConcurrencyStamp
            };
            targetContext.Roles.Add(targetRole);
            // The role is not in the database until the save below, so it is added to the list
            // too; later ResolveTargetRoleId calls in this loop get a list that includes it.
            targetRoles.Add(targetRole);
            // Later steps (user role links, profile links, assignments) take the role's target id
            // from this map; for a new role it equals the source id.
            maps.RoleIds[sourceRole.Id] = targetRole.Id;
            imported++;
            AddDetail(jobId, $"Roles | Inserted role '{sourceRole.Name}'.");
        }

        // One save is enough because no new role needs a database-generated id; each keeps the id
        // chosen from the source.
        await targetContext.SaveChangesAsync().ConfigureAwait(false);
        AddDetail(jobId, $"Roles inserted: {imported}");
    }

    /// <summary>
    /// Source users that MapExistingUsersAsync matched stay as they are; the others are inserted
    /// with their source id, user name, email, password hash and stamps, so they sign in with the
    /// password they had. Role links and claims are then added for every mapped user where this
    /// database lacks them. A user whose email domain is not an active tenant's is not inserted, as
    /// the Users page adds none.
    /// </summary>
    private async Task ImportUsersAsync(
        WebReportsDatabaseContext sourceContext,
        WebReportsDatabaseContext targetContext,
        ImportMaps maps,
        IRegistrationTenantsService registrationTenantsService,
        Guid jobId)
    {
        var imported = 0;
        // maps.UserIds must already hold the users matched to existing accounts, or those users
        // would be inserted a second time here.
        foreach (var sourceUser in await sourceContext.Users.ToListAsync().ConfigureAwait(false))
        {
            if (maps.UserIds.TryGetValue(sourceUser.Id, out var targetUserId))
            {
                AddDetail(jobId, $"Users | Skipped existing user '{sourceUser.UserName}' mapped to target user '{targetUserId}'.");
                continue;
            }

            // A null or empty email is rejected before the tenant check is called, so the check
            // only ever sees a non-empty address.
            if (string.IsNullOrEmpty(sourceUser.Email) || !registrationTenantsService.CheckIfEmailDomainIsValid(sourceUser.Email))
            {
                AddDetail(jobId, $"Users | Skipped user '{sourceUser.UserName}'; user email domain is not valid, check tenants license validation.");
                continue;
            }

            // The id is set before CopyUser, so the inserted user has the same id as in the source
            // and the UserIds entry written below maps it to itself.
            var targetUser = new IdentityUser { Id = sourceUser.Id };
            CopyUser(sourceUser, targetUser);
            targetContext.Users.Add(targetUser);
            maps.UserIds[sourceUser.Id] = targetUser.Id;
            imported++;
            AddDetail(jobId, $"Users | Inserted user '{sourceUser.UserName}'.");
        }

        // The target roles are read again after ImportRolesAsync saved, so roles inserted by that
        // step are included in the list.
        var sourceRoles = await sourceContext.Roles.ToListAsync().ConfigureAwait(false);
        var targetRoles = await targetContext.Roles.ToListAsync().ConfigureAwait(false);
        var targetUserRoles = await targetContext.UserRoles.ToListAsync().ConfigureAwait(false);
        var roleLinks = 0;
        foreach (var sourceLink in await sourceContext.UserRoles.ToListAsync().ConfigureAwait(false))
        {
            var targetRoleId = ResolveTargetRoleId(sourceLink.RoleId, sourceRoles, targetRoles, maps);
            // A link is kept only when both ends map, e.g. a link of an unmatched user whose email
            // domain was rejected above is logged and skipped.
            if (!maps.UserIds.TryGetValue(sourceLink.UserId, out var targetUserId) || targetRoleId is null)
            {
                AddDetail(jobId, $"Users | Skipped role link of source user '{sourceLink.UserId}' to source role '{sourceLink.RoleId}'; user or role was not mapped.");
                continue;
            }

            // Duplicates are checked against the in-memory list, which grows with each insert, so
            // two source links that map to the same user and role, say T1 and R9, produce one row;
            // the string comparison is ordinal and case-sensitive.
            if (targetUserRoles.Any(ur => ur.UserId == targetUserId && ur.RoleId == targetRoleId))
                continue;

            var targetLink = new IdentityUserRole<string> { UserId = targetUserId, RoleId = targetRoleId };
            targetContext.UserRoles.Add(targetLink);
            targetUserRoles.Add(targetLink);
            roleLinks++;
        }

        var targetClaims = await targetContext.UserClaims.ToListAsync().ConfigureAwait(false);
        var claims = 0;
        foreach (var sourceClaim in await sourceContext.UserClaims.ToListAsync().ConfigureAwait(false))
        {
            // Claims of unmapped users are skipped without a log line, unlike role links; a claim
            // counts as present only when user, type and value all match exactly, case included.
            if (!maps.UserIds.TryGetValue(sourceClaim.UserId, out var targetUserId) ||
                targetClaims.Any(c => c.UserId == targetUserId && c.ClaimType == sourceClaim.ClaimType && c.ClaimValue == sourceClaim.ClaimValue))
                continue;

            // No claim id is set, so the database assigns one; the source claim's id is not
            // carried over.
            var targetClaim = new IdentityUserClaim<string> { UserId = targetUserId, ClaimType = sourceClaim.ClaimType, ClaimValue = sourceClaim.ClaimValue };
            targetContext.UserClaims.Add(targetClaim);
            targetClaims.Add(targetClaim);
            claims++;
        }

        // Users, role links and claims are written in this single save, so a failure here leaves
        // none of them from this step stored.
        await targetContext.SaveChangesAsync().ConfigureAwait(false);
        AddDetail(jobId, $"Users inserted: {imported}; user role links inserted: {roleLinks}; user claims inserted: {claims}");
    }

    /// <summary>
    /// Profiles are matched by name, ignoring case, the name reports and parameter queries find
    /// them by. A new profile is saved first, since its settings are encrypted for its
    /// database-generated id; its links to roles and users and its users' private credentials
    /// follow, each re-encrypted for the ids they now belong to.
    /// </summary>
    private async Task ImportConnectionProfilesAsync(
        WebReportsDatabaseContext sourceContext,
        WebReportsDatabaseContext targetContext,
        ImportMaps maps,
        ImportRegistrationState importState,
        IAtRestEncryptionService atRestEncryptionService,
        Guid jobId)
    {
        var targetProfiles = await targetContext.ConnectionProfiles.ToListAsync().ConfigureAwait(false);
        var imported = 0;

        foreach (var sourceProfile in await sourceContext.ConnectionProfiles.ToListAsync().ConfigureAwait(false))
        {
            // When several profiles here share the name in different case, the first one in list
            // order is used.
            var targetProfile = targetProfiles.FirstOrDefault(
                p => string.Equals(p.ProfileName, sourceProfile.ProfileName, StringComparison.OrdinalIgnoreCase));

            if (targetProfile is null)
            {
                // Data stays empty for now, because the settings have to be encrypted against an
                // id the database has not assigned yet.
                targetProfile = new ConnectionProfile { ProfileName = sourceProfile.ProfileName, IsPrivate = sourceProfile.IsPrivate };
                targetContext.ConnectionProfiles.Add(targetProfile);
                targetProfiles.Add(targetProfile);
                // This save creates the row and gives it its ConnectionProfileId; the re-encrypted
                // Data set next is stored by a later save, either the next new profile's save or
                // the one at the end of the method.
                await targetContext.SaveChangesAsync().ConfigureAwait(false);
                // The encryption context is the profile id as text, so source profile 7 saved here
                // as 12 is decrypted with context "7" and encrypted with "12".
                targetProfile.Data = ReEncryptSecret(sourceProfile.Data, EncryptionPurpose.ConnectionProfile,
                    sourceProfile.ConnectionProfileId.ToString(), targetProfile.ConnectionProfileId.ToString(),
                    importState, atRestEncryptionService, $"settings of connection profile '{sourceProfile.ProfileName}'");
                imported++;
                AddDetail(jobId, $"Connection Profiles | Inserted profile '{sourceProfile.ProfileName}' as target id {targetProfile.ConnectionProfileId}.");
            }
            else
            {
                AddDetail(jobId, $"Connection Profiles | Skipped existing profile '{sourceProfile.ProfileName}' mapped to target id {targetProfile.ConnectionProfileId}.");
            }

            // The map entry is written for matched profiles as well; a matched profile keeps its
            // own settings and the source Data is not used.
            maps.ConnectionProfileIds[sourceProfile.ConnectionProfileId] = targetProfile.ConnectionProfileId;
        }

        var sourceRoles = await sourceContext.Roles.ToListAsync().ConfigureAwait(false);
        var targetRoles = await targetContext.Roles.ToListAsync().ConfigureAwait(false);
        var targetLinks = await targetContext.ConnectionProfilesRoles.ToListAsync().ConfigureAwait(false);
        var links = 0;
        foreach (var sourceLink in await sourceContext.ConnectionProfilesRoles.ToListAsync().ConfigureAwait(false))
        {
            // A link names a role, a user or both; each one it names must be mapped.
            var targetRoleId = ResolveTargetRoleId(sourceLink.RoleId, sourceRoles, targetRoles, maps);
            var targetUserId = MapOptionalUserId(maps, sourceLink.UserId);
            // Each side must be blank in the source exactly when it maps to null; e.g. RoleId "R1"
            // that does not resolve gives true != false and the link is skipped, while a blank
            // RoleId with null gives true == true and passes.
            if (!maps.ConnectionProfileIds.TryGetValue(sourceLink.ConnectionProfileId, out var targetProfileId) ||
                (targetRoleId is null) != string.IsNullOrWhiteSpace(sourceLink.RoleId) ||
                (targetUserId is null) != string.IsNullOrWhiteSpace(sourceLink.UserId))
            {
                AddDetail(jobId, $"Connection Profiles | Skipped link of profile {sourceLink.ConnectionProfileId} to role '{sourceLink.RoleId}' and user '{sourceLink.UserId}'; profile, role or user was not mapped.");
                continue;
            }

            // An existing link counts only when profile, role and user all match; role and user
            // ids are compared with ordinal ==, so a null on one side matches only null on the
            // other.
            if (targetLinks.Any(l => l.ConnectionProfileId == targetProfileId && l.RoleId == targetRoleId && l.UserId == targetUserId))
                continue;

            var targetLink = new ConnectionProfileRole { ConnectionProfileId = targetProfileId, RoleId = targetRoleId, UserId = targetUserId };
            targetContext.ConnectionProfilesRoles.Add(targetLink);
            targetLinks.Add(targetLink);
            links++;
        }

        var targetPrivates = await targetContext.ConnectionPrivate.ToListAsync().ConfigureAwait(false);
        var privates = 0;
        foreach (var sourcePrivate in await sourceContext.ConnectionPrivate.ToListAsync().ConfigureAwait(false))
        {
            // Private credentials need both their profile and their user mapped, since both ids
            // form the encryption context below.
            if (!maps.ConnectionProfileIds.TryGetValue(sourcePrivate.ConnectionProfileId, out var targetProfileId) ||
                !TryMapString(maps.UserIds, sourcePrivate.UserId, out var targetUserId))
            {
                AddDetail(jobId, $"Connection Profiles | Skipped private credentials of user '{sourcePrivate.UserId}' for profile {sourcePrivate.ConnectionProfileId}; profile or user was not mapped.");
                continue;
            }

            if (targetPrivates.Any(p => p.ConnectionProfileId == targetProfileId && p.UserId == targetUserId))
                continue;

            // The context joins profile and user ids with a bar, so credentials of user u1 under
            // source profile 7 mapped to 12 go from "7|u1" to "12|u1".
            var targetPrivate = new ConnectionPrivate
            {
                ConnectionProfileId = targetProfileId,
                UserId = targetUserId,
                Data = ReEncryptSecret(sourcePrivate.Data, EncryptionPurpose.ConnectionPrivate,
                    $"{sourcePrivate.ConnectionProfileId}|{sourcePrivate.UserId}", $"{targetProfileId}|{targetUserId}",
                    importState, atRestEncryptionService, $"private credentials of user '{sourcePrivate.UserId}'")
            };
            targetContext.ConnectionPrivate.Add(targetPrivate);
            targetPrivates.Add(targetPrivate);
            privates++;
        }

        // This save also stores the Data of the last new profile, which until now was set on a
        // tracked row but not written.
        await targetContext.SaveChangesAsync().ConfigureAwait(false);
        AddDetail(jobId, $"Connection profiles inserted: {imported}; profile links inserted: {links}; private credentials inserted: {privates}");
    }

    /// <summary>
    /// Settings are matched by section and name, ignoring case: a matched setting takes the source
    /// value, another is inserted. The Beltalor API key is re-encrypted. The ExtensionLicensing
    /// section is left out: its entitlements come from this installation's licensing server.
    /// </summary>
    private async Task ImportConfigurationSettingsAsync(
        WebReportsDatabaseContext sourceContext,
        WebReportsDatabaseContext targetContext,
        ImportRegistrationState importState,
        IAtRestEncryptionService atRestEncryptionService,
        Guid jobId)
    {
        var targetSettings = await targetContext.Configurations.ToListAsync().ConfigureAwait(false);
        var inserted = 0;
        var updated = 0;

        foreach (var sourceSetting in await sourceContext.Configurations.ToListAsync().ConfigureAwait(false))
        {
            // The section is compared ignoring case, so "extensionlicensing" rows are left out as
            // well.
            if (string.Equals(sourceSetting.Section, "ExtensionLicensing", StringComparison.OrdinalIgnoreCase))
            {
                AddDetail(jobId, $"Configuration | Skipped '{sourceSetting.Section}|{sourceSetting.Name}'; extension licensing comes from this installation's licensing server.");
                continue;
            }

            // Only the setting that IsBeltalorApiKey picks out is converted with the keys; every
            // other value is copied as it is.
            var value = IsBeltalorApiKey(sourceSetting.Section, sourceSetting.Name)
                ? ConvertConfigurationSecret(sourceSetting.Value, importState, atRestEncryptionService)
                : sourceSetting.Value;
            // targetSettings includes rows inserted earlier in this loop, so if the source holds
            // "A|B" twice with values x then y, the first inserts x and the second updates it to
            // y, counting one insert and one update.
            var matches = targetSettings.Where(
                c => string.Equals(c.Section, sourceSetting.Section, StringComparison.OrdinalIgnoreCase)
                  && string.Equals(c.Name, sourceSetting.Name, StringComparison.OrdinalIgnoreCase)).ToList();

            // With no match, a new row is added and also put in the in-memory list so later source
            // rows can match it.
            if (matches.Count == 0)
            {
                var targetSetting = new Configuration { Section = sourceSetting.Section, Name = sourceSetting.Name, Value = value };
                targetContext.Configurations.Add(targetSetting);
                targetSettings.Add(targetSetting);
                inserted++;
            }
            else if (matches.Any(c => c.Value != value))
            {
                // Every duplicate row of the name takes the value, so whichever a reader picks
                // matches; a copied RuntimeConfiguration revision makes the program reload them.
                matches.ForEach(c => c.Value = value);
                // The count is per source setting, not per row, so updating three duplicate rows
                // here adds one.
                updated++;
            }
        }

        await targetContext.SaveChangesAsync().ConfigureAwait(false);
        AddDetail(jobId, $"Configuration settings inserted: {inserted}; updated: {updated}");
    }

    /// <summary>
    /// The program keeps one email profile (EmailProfileService reads the first), so the source's
    /// is imported only while this database holds none.
    /// </summary>
    private async Task ImportEmailAsync(
        WebReportsDatabaseContext sourceContext,
        WebReportsDatabaseContext targetContext,
        ImportRegistrationState importState,
        IAtRestEncryptionService atRestEncryptionService,
        Guid jobId)
    {
        // Taking the lowest id makes the choice stable when the source holds several email
        // profiles; only that one is considered.
        var sourceProfile = await sourceContext.EmailProfiles.OrderBy(p => p.Id).FirstOrDefaultAsync().ConfigureAwait(false);
        // A source with no profile and a target that already has one both end the step here
        // without writing anything.
        if (sourceProfile is null || await targetContext.EmailProfiles.AnyAsync().ConfigureAwait(false))
        {
            AddDetail(jobId, sourceProfile is null
                ? "Email | The source database holds no email profile."
                : "Email | Skipped the source email profile; this database already holds one.");
            return;
        }

        var targetProfile = new EmailProfile();
        // The empty row is saved first so the database assigns the id that the encryption context
        // needs.
        targetContext.EmailProfiles.Add(targetProfile);
        await targetContext.SaveChangesAsync().ConfigureAwait(false);
        // The context is the id as text, so a source profile 3 stored here as 1 goes from context
        // "3" to "1".
        targetProfile.Data = ReEncryptSecret(sourceProfile.Data, EncryptionPurpose.EmailProfile,
            sourceProfile.Id.ToString(), targetProfile.Id.ToString(), importState, atRestEncryptionService, "email profile");
        // The second save stores the re-encrypted Data on the row created above.
        await targetContext.SaveChangesAsync().ConfigureAwait(false);
        AddDetail(jobId, "Email profiles inserted: 1");
    }

    /// <summary>
    /// Reports are matched by ViewId, then by name and category ignoring case; a new report keeps
    /// its source ViewId.
    /// </summary>
    private async Task ImportReportsAsync(
        WebReportsDatabaseContext sourceContext,
        WebReportsDatabaseContext targetContext,
        ImportMaps maps,
        Guid jobId)
    {
        var targetReports = await targetContext.Reports.ToListAsync().ConfigureAwait(false);
        var imported = 0;

        foreach (var sourceReport in await sourceContext.Reports.ToListAsync().ConfigureAwait(false))
        {
            // The name and category fallback catches the same report under another ViewId: source
            // "abc" named Sales in Finance, with a report here that has ViewId "xyz" and the same
            // name and category, maps "abc" to "xyz".
            var targetReport =
                targetReports.FirstOrDefault(r => string.Equals(r.ViewId, sourceReport.ViewId, StringComparison.OrdinalIgnoreCase))
                ?? targetReports.FirstOrDefault(
                    r => string.Equals(r.Name, sourceReport.Name, StringComparison.OrdinalIgnoreCase)
                      && string.Equals(r.Category, sourceReport.Category, StringComparison.OrdinalIgnoreCase));

            if (targetReport is null)
            {
                // Nothing on a matched report is changed; only new reports take the source
                // description, definition and dashboard flag.
                targetReport = new Report
                {
                    ViewId = sourceReport.ViewId,
                    Name = sourceReport.Name,
                    Category = sourceReport.Category,
                    Description = sourceReport.Description,
                    Definition = sourceReport.Definition,
                    IsCustomDashboard = sourceReport.IsCustomDashboard
                };
                targetContext.Reports.Add(targetReport);
                targetReports.Add(targetReport);
                imported++;
                AddDetail(jobId, $"Reports | Inserted report '{sourceReport.Name}' ({sourceReport.ViewId}).");
            }
            else
            {
                AddDetail(jobId, $"Reports | Skipped existing report '{sourceReport.Name}' mapped to target report '{targetReport.ViewId}'.");
            }

            // Assignments look up report ids through this map, so it is written for matched and
            // new reports alike.
            maps.ReportIds[sourceReport.ViewId] = targetReport.ViewId;
        }

        // One save suffices because ViewId comes from the source rather than from the database.
        await targetContext.SaveChangesAsync().ConfigureAwait(false);
        AddDetail(jobId, $"Reports inserted: {imported}");
    }

    /// <summary>
    /// An assignment needs its report, role and connection profile mapped. It is matched on those
    /// three and its report type (the table's unique key); a new one is saved right away so its
    /// database-generated id can be mapped for the schedules and completed reports filed under it.
    /// </summary>
    private async Task ImportReportAssignmentsAsync(
        WebReportsDatabaseContext sourceContext,
        WebReportsDatabaseContext targetContext,
        ImportMaps maps,
        Guid jobId)
    {
        var sourceRoles = await sourceContext.Roles.ToListAsync().ConfigureAwait(false);
        var targetRoles = await targetContext.Roles.ToListAsync().ConfigureAwait(false);
        var targetAssignments = await targetContext.AspNetViewRoles.ToListAsync().ConfigureAwait(false);
        var imported = 0;

        foreach (var sourceAssignment in await sourceContext.AspNetViewRoles.ToListAsync().ConfigureAwait(false))
        {
            var targetRoleId = ResolveTargetRoleId(sourceAssignment.RoleId, sourceRoles, targetRoles, maps);
            // All three of report, role and connection profile must map; one missing skips the
            // assignment and every schedule or completed report that needs its id mapped.
            if (!TryMapString(maps.ReportIds, sourceAssignment.ViewId, out var targetReportId) || targetRoleId is null ||
                !maps.ConnectionProfileIds.TryGetValue(sourceAssignment.ConnectionProfileId, out var targetProfileId))
            {
                AddDetail(jobId, $"Report Assignments | Skipped assignment {sourceAssignment.Id}; report '{sourceAssignment.ViewId}', role '{sourceAssignment.RoleId}' or profile {sourceAssignment.ConnectionProfileId} was not mapped.");
                continue;
            }

            // The list includes assignments inserted earlier in this loop, so two source
            // assignments that map to the same profile, report, role and type end as one row, and
            // both source ids point to it.
            var targetAssignment = targetAssignments.FirstOrDefault(
                a => a.ConnectionProfileId == targetProfileId
                  && string.Equals(a.ViewId, targetReportId, StringComparison.OrdinalIgnoreCase)
                  && string.Equals(a.RoleId, targetRoleId, StringComparison.OrdinalIgnoreCase)
                  && string.Equals(a.ReportType, sourceAssignment.ReportType, StringComparison.OrdinalIgnoreCase));
            if (targetAssignment is null)
            {
                // Expiration is taken from the source only for a new assignment; a matched one
                // keeps its own.
                targetAssignment = new AspNetViewRoles
                {
                    ViewId = targetReportId,
                    RoleId = targetRoleId,
                    ConnectionProfileId = targetProfileId,
                    ReportType = sourceAssignment.ReportType,
                    Expiration = sourceAssignment.Expiration
                };
                targetContext.AspNetViewRoles.Add(targetAssignment);
                targetAssignments.Add(targetAssignment);
                // Saving per insert gives the new assignment its id before the map entry below
                // records it.
                await targetContext.SaveChangesAsync().ConfigureAwait(false);
                imported++;
                AddDetail(jobId, $"Report Assignments | Inserted assignment {sourceAssignment.Id} as target id {targetAssignment.Id}.");
            }
            else
            {
                AddDetail(jobId, $"Report Assignments | Skipped existing assignment {sourceAssignment.Id} mapped to target id {targetAssignment.Id}.");
            }

            // Matched and new assignments are both mapped, so rows filed under either can find
            // their target id.
            maps.AssignmentIds[sourceAssignment.Id] = targetAssignment.Id;
        }

        AddDetail(jobId, $"Report assignments inserted: {imported}");
    }

    /// <summary>
    /// Process samples and report activities keep their source ids, and rows this database already
    /// holds are skipped. They are read by column name (CompatibleDataReader), so a source written
    /// before a later statistics column reads it as null.
    /// </summary>
    private async Task ImportStatisticsAsync(
        WebReportsDatabaseContext sourceContext,
        WebReportsDatabaseContext targetContext,
        ImportMaps maps,
        Guid jobId)
    {
        // Only the ids are loaded, into sets used below to tell new rows from ones already here.
        var sampleIds = (await targetContext.StatisticsProcessSamples.Select(s => s.Id).ToListAsync().ConfigureAwait(false)).ToHashSet();
        var activityIds = (await targetContext.StatisticsReportActivities.Select(a => a.Id).ToListAsync().ConfigureAwait(false)).ToHashSet();

        // Columns that read as null fall back to defaults: counters and ProcessId to 0,
        // SampledAtUtc to DateTime.MinValue; memory and CPU values stay null.
        var samples = await ReadSourceRowsAsync(sourceContext, "StatisticsProcessSamples", r => new StatisticsProcessSample
        {
            Id = r.ReadString("Id"),
            InstanceId = r.ReadString("InstanceId"),
            HostName = r.ReadString("HostName"),
            ProcessId = r.ReadNullableInt("ProcessId") ?? 0,
            SampledAtUtc = r.ReadNullableDateTime("SampledAtUtc") ?? DateTime.MinValue,
            WorkingSetBytes = r.ReadNullableLong("WorkingSetBytes"),
            CpuPercent = r.ReadNullableDouble("CpuPercent"),
            InMemoryWaiting = r.ReadNullableInt("InMemoryWaiting") ?? 0,
            InMemoryActive = r.ReadNullableInt("InMemoryActive") ?? 0,
            SchedulerWaiting = r.ReadNullableInt("SchedulerWaiting") ?? 0,
            SchedulerActive = r.ReadNullableInt("SchedulerActive") ?? 0,
            InteractiveActive = r.ReadNullableInt("InteractiveActive") ?? 0,
            QueueDownloadCompleted = r.ReadNullableInt("QueueDownloadCompleted") ?? 0,
            InteractiveCompleted = r.ReadNullableInt("InteractiveCompleted") ?? 0,
            SchedulerCompleted = r.ReadNullableInt("SchedulerCompleted") ?? 0,
            Failed = r.ReadNullableInt("Failed") ?? 0,
            QueueDownloadFailed = r.ReadNullableInt("QueueDownloadFailed") ?? 0,
            InteractiveFailed = r.ReadNullableInt("InteractiveFailed") ?? 0,
            SchedulerFailed = r.ReadNullableInt("SchedulerFailed") ?? 0
        }).ConfigureAwait(false);
        // HashSet.Add returns false for an id already present and records new ones, so the filter
        // skips rows held here and also repeated ids within the source; ToList runs it once.
        var newSamples = samples.Where(s => sampleIds.Add(s.Id)).ToList();
        targetContext.StatisticsProcessSamples.AddRange(newSamples);

        // Activities keep the source id but take the mapped user id; MapOptionalUserId decides
        // what an unmapped user becomes.
        var activities = await ReadSourceRowsAsync(sourceContext, "StatisticsReportActivities", r => new StatisticsReportActivity
        {
            Id = r.ReadString("Id"),
            InstanceId = r.ReadString("InstanceId"),
            HostName = r.ReadString("HostName"),
            ProcessId = r.ReadNullableInt("ProcessId"),
            ReportName = r.ReadString("ReportName"),
            ReportDescription = r.ReadString("ReportDescription"),
            ConnectionName = r.ReadString("ConnectionName"),
            UserId = MapOptionalUserId(maps, r.ReadString("UserId")),
            UserName = r.ReadString("UserName"),
            QueueType = r.ReadString("QueueType"),
            Action = r.ReadString("Action"),
            Status = r.ReadString("Status"),
            SubmittedAtUtc = r.ReadNullableDateTime("SubmittedAtUtc") ?? DateTime.MinValue,
            StartedAtUtc = r.ReadNullableDateTime("StartedAtUtc"),
            FinishedAtUtc = r.ReadNullableDateTime("FinishedAtUtc"),
            LastUpdatedAtUtc = r.ReadNullableDateTime("LastUpdatedAtUtc") ?? DateTime.MinValue,
            MaximumWorkingSetBytes = r.ReadNullableLong("MaximumWorkingSetBytes"),
            MaximumCpuPercent = r.ReadNullableDouble("MaximumCpuPercent"),
            ResultDataBytes = r.ReadNullableLong("ResultDataBytes")
        }).ConfigureAwait(false);
        var newActivities = activities.Where(a => activityIds.Add(a.Id)).ToList();
        targetContext.StatisticsReportActivities.AddRange(newActivities);

        // Samples and activities are written together in this one save.
        await targetContext.SaveChangesAsync().ConfigureAwait(false);
        // The skipped total adds both tables: 10 samples with 7 new and 5 activities with 5 new
        // log 3 skipped.
        AddDetail(jobId, $"Statistics process samples inserted: {newSamples.Count}; report activities inserted: {newActivities.Count}; existing rows skipped: {samples.Count - newSamples.Count + activities.Count - newActivities.Count}");
    }

    /// <summary>
    /// Reads every row of a source table with raw SQL on the source connection, which the import
    /// holds open; the table name is quoted for the provider as the API keys' is.
    /// </summary>
    private static async Task<List<T>> ReadSourceRowsAsync<T>(WebReportsDatabaseContext sourceContext, string table, Func<CompatibleDataReader, T> map)
    {
        // Only the command and the reader are disposed; the connection comes from the source
        // context and is left as it is.
        await using var command = sourceContext.Database.GetDbConnection().CreateCommand();
        // The quoted API keys identifier serves as a template, with its table name swapped, so a
        // form such as [APIKeys] becomes [StatisticsProcessSamples].
        command.CommandText = "SELECT * FROM " + GetApiKeysTableIdentifier(sourceContext.Database.ProviderName).Replace("APIKeys", table);
        await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
        // One wrapper serves every row and reads whichever row the reader is on, so map must copy
        // the values out on each call rather than keep the wrapper.
        var row = new CompatibleDataReader(reader);
        var rows = new List<T>();
        // Each call to ReadAsync moves to the next row, and map is applied to it before the reader
        // moves again.
        while (await reader.ReadAsync().ConfigureAwait(false))
            rows.Add(map(row));

        return rows;
    }

    /// <summary>
    /// Decrypts a stored secret with the source key and the context of its source row, and
    /// encrypts it with this installation's key for the row it now belongs to, verified by a read
    /// back. Null stays null; a value that does not decrypt fails the import.
    /// </summary>
    private static string? ReEncryptSecret(
        string? sourceValue,
        EncryptionPurpose purpose,
        string sourceContext,
        string targetContext,
        ImportRegistrationState importState,
        IAtRestEncryptionService atRestEncryptionService,
        string description)
        => sourceValue is null
            ? null
            : EncryptAtRestVerified(
                DecryptAtRestOrThrow(sourceValue, importState.SourceUdfRegistrationKey, purpose, sourceContext, atRestEncryptionService, description),
                importState.TargetUdfRegistrationKey,
                purpose,
                targetContext,
                atRestEncryptionService);
}
