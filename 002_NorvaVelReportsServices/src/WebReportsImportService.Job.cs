using System.Collections.Concurrent;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Database;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace NorvaVel.Reports.Services;

/// <summary>
/// Starts an import as a background job and reports its status. The job opens the source database,
/// then runs the import steps of the selected areas in one transaction on this installation's
/// database, in the order their ids are needed: roles and users before the rows that name them,
/// reports, roles and connection profiles before the assignments, and assignments before the
/// schedules and completed reports filed under them. Tenants are not imported (see the job's
/// details).
/// </summary>
public partial class WebReportsImportService : IWebReportsImportService
{
    private readonly IServiceScopeFactory scopeFactory;
    private readonly IConfiguration configuration;
    /// <summary>
    /// Jobs live only in this instance's memory, so a status disappears when the process restarts,
    /// and GetStatus on another instance does not see it.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, WebReportsImportStatus> jobs = new();

    public WebReportsImportService(IServiceScopeFactory scopeFactory, IConfiguration configuration)
    {
        this.scopeFactory = scopeFactory;
        this.configuration = configuration;
    }

    public WebReportsImportStatus StartImport(WebReportsImportRequest request, string userId)
    {
        ValidateRequest(request);
        var status = new WebReportsImportStatus { JobId = Guid.NewGuid(), IsRunning = true, CurrentStep = "Starting", Message = "Import started." };
        // The status is stored before the task starts, so a poll right after StartImport returns
        // already finds the job.
        jobs[status.JobId] = status;
        // The task is not awaited. RunImportAsync catches every exception and records it in the
        // status, so a failure ends up there and not in an unobserved task.
        _ = Task.Run(() => RunImportAsync(status.JobId, request, userId));
        return CloneStatus(status);
    }

    /// <summary>
    /// Null for a job id this instance never started.
    /// </summary>
    public WebReportsImportStatus GetStatus(Guid jobId)
        => jobs.TryGetValue(jobId, out var status) ? CloneStatus(status) : null!;

    private async Task RunImportAsync(Guid jobId, WebReportsImportRequest request, string userId)
    {
        try
        {
            // The job uses a scope of its own because it outlives the call that started it.
            // Services taken from the scope are disposed when the job ends.
            using var scope = scopeFactory.CreateScope();
            var targetContext = scope.ServiceProvider.GetRequiredService<WebReportsDatabaseContext>();
            var atRestEncryptionService = scope.ServiceProvider.GetRequiredService<IAtRestEncryptionService>();
            var registrationTenantsService = scope.ServiceProvider.GetRequiredService<IRegistrationTenantsService>();
            // This runs before the source is opened, so an unregistered installation fails before
            // any connection is made.
            var importState = BuildImportRegistrationState(request, scope.ServiceProvider);

            SetStatus(jobId, 5, "Connecting", "Connecting to the source database.");
            await using var sourceContext = CreateSourceContext(request);
            try
            {
                // Opening the connection separately lets a failed connection be reported apart
                // from a missing or foreign schema.
                await sourceContext.Database.OpenConnectionAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(BuildSourceConnectionFailureMessage(request.SourceDatabaseType, ex), ex);
            }

            try
            {
                // Each AnyAsync reads at most one row. It only proves that the tables exist in the
                // shape this context expects.
                await sourceContext.Users.AnyAsync().ConfigureAwait(false);
                await sourceContext.Registrations.AnyAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(BuildSourceSchemaFailureMessage(request.SourceDatabaseType, ex), ex);
            }

            var maps = new ImportMaps();
            // The array order is the import order. Later steps look up ids that earlier steps put
            // into maps, so keep principals ahead of the rows that name them.
            var steps = new (bool Selected, string Name, Func<Task> Run)[]
            {
                (request.ImportRoles, "Roles", () => ImportRolesAsync(sourceContext, targetContext, maps, jobId)),
                (request.ImportUsers, "Users", () => ImportUsersAsync(sourceContext, targetContext, maps, registrationTenantsService, jobId)),
                (request.ImportUsers, "User logins", () => ImportUserLoginsAsync(sourceContext, targetContext, maps)),
                (request.ImportUsers, "User tokens", () => ImportUserTokensAsync(sourceContext, targetContext, maps)),
                (request.ImportConnectionProfiles, "Connection profiles", () => ImportConnectionProfilesAsync(sourceContext, targetContext, maps, importState, atRestEncryptionService, jobId)),
                (request.ImportConfigurationSettings, "Configuration settings", () => ImportConfigurationSettingsAsync(sourceContext, targetContext, importState, atRestEncryptionService, jobId)),
                (request.ImportEmail, "Email", () => ImportEmailAsync(sourceContext, targetContext, importState, atRestEncryptionService, jobId)),
                (request.ImportApiKeys, "API keys", () => ImportApiKeysAsync(sourceContext, targetContext, maps, jobId)),
                (request.ImportUdfs, "UDFs", () => ImportUdfsAsync(sourceContext, targetContext, maps, importState, atRestEncryptionService, jobId)),
                (request.ImportReports, "Reports", () => ImportReportsAsync(sourceContext, targetContext, maps, jobId)),
                (request.ImportReportAssignments, "Report assignments", () => ImportReportAssignmentsAsync(sourceContext, targetContext, maps, jobId)),
                (request.ImportSchedules, "Schedules", () => ImportSchedulesAsync(sourceContext, targetContext, maps, importState, jobId)),
                (request.ImportCompletedReports, "Completed reports", () => ImportCompletedReportsAsync(sourceContext, targetContext, maps, importState, jobId, userId)),
                (request.ImportLogs, "Logs", () => ImportLogsAsync(sourceContext, targetContext, maps, jobId)),
                (request.ImportStatistics, "Statistics", () => ImportStatisticsAsync(sourceContext, targetContext, maps, jobId))
            };
            // Selecting tenants only adds this detail line; no tenant rows are written.
            if (request.ImportTenants)
            {
                AddDetail(jobId, "Tenants | Not imported: tenants are registered through this installation's licensing server, whose registration check stays in force; register them on the Settings page.");
            }

            await using var transaction = await targetContext.Database.BeginTransactionAsync().ConfigureAwait(false);
            await ExecuteImportTransactionAsync(transaction, async () =>
            {
                SetStatus(jobId, 10, "Users", "Mapping the users both databases hold.");
                // This runs even when users are not selected, so later steps can still link rows
                // to users that both databases already hold.
                await MapExistingUsersAsync(sourceContext, targetContext, maps).ConfigureAwait(false);
                var selected = steps.Where(s => s.Selected).ToList();
                for (int i = 0; i < selected.Count; i++)
                {
                    // Progress starts at 10 and stays below 100 until SetComplete. With 4 steps it
                    // reads 10, 32, 55, 77, because 90 * i is divided by 4 in integer division.
                    // With no steps the loop never divides.
                    SetStatus(jobId, 10 + 90 * i / selected.Count, selected[i].Name, $"Importing {selected[i].Name}.");
                    await selected[i].Run().ConfigureAwait(false);
                }
            }).ConfigureAwait(false);

            SetComplete(jobId, true, "Import completed.");
        }
        catch (Exception ex)
        {
            SetComplete(jobId, false, BuildImportFailureMessage(ex));
            AddExceptionDetails(jobId, ex);
        }
    }

    private static WebReportsDatabaseContext CreateSourceContext(WebReportsImportRequest request)
    {
        var options = new DbContextOptionsBuilder<WebReportsDatabaseContext>();
        // Any value other than MYSQL or ORACLE opens the source as SQL Server.
        switch (NormalizeDatabaseType(request.SourceDatabaseType))
        {
            case "MYSQL":
                options.UseMySQL(request.SourceConnectionString);
                break;
            case "ORACLE":
                options.UseOracle(request.SourceConnectionString);
                break;
            default:
                options.UseSqlServer(request.SourceConnectionString);
                break;
        }

        return new WebReportsDatabaseContext(options.Options);
    }

    /// <summary>
    /// Both installations belong to the same company and licence (Registration settings); they
    /// differ in their unique id, which the completed-report passwords of PasswordService include.
    /// The company id and unique id are taken as PasswordService takes them: the registration
    /// cache's identity first, then the stored registration.
    /// </summary>
    private ImportRegistrationState BuildImportRegistrationState(WebReportsImportRequest request, IServiceProvider services)
    {
        if (!services.GetRequiredService<IRegistrationAuthorizationCache>().TryGetCompletedReportIdentity(out var companyId, out var uniqueId))
        {
            var registration = services.GetRequiredService<IRegistrationService>().GetRegistration()
                ?? throw new InvalidOperationException("This installation must be registered before it imports.");
            (companyId, uniqueId) = (registration.CompanyId ?? 0, registration.UniqueID);
        }

        var passwordService = services.GetRequiredService<IPasswordService>();
        // The same key serves source and target because both installations share the company id
        // and licence key.
        var key = configuration["Registration:CompanyID"] + configuration["Registration:LicenseKey"];
        // The source password pairs this installation's company id with the source's unique id.
        var sourcePassword = companyId + request.SourceUniqueId + key;
        return new ImportRegistrationState
        {
            SourceCompanyId = companyId.ToString(),
            SourceUniqueId = request.SourceUniqueId,
            TargetCompanyId = companyId.ToString(),
            TargetUniqueId = uniqueId,
            SourceUdfRegistrationKey = key,
            TargetUdfRegistrationKey = key,
            SourceCompletedReportsPassword = sourcePassword,
            SourceLegacyCompletedReportsPassword = sourcePassword + configuration["WRXValue"],
            TargetCompletedReportsPassword = passwordService.CreatePass(),
            TargetLegacyCompletedReportsPassword = passwordService.CreateLegacyPass()
        };
    }

    /// <summary>
    /// Legacy "wrenc:" values are in the format of EncryptionService, which answers "Incorrect Key"
    /// when the key does not fit.
    /// </summary>
    private static string DecryptRegistration(string cipherText, string key)
        => new EncryptionService(null!, null!, null!).Decrypt(cipherText, key);

    private static string? MapOptionalUserId(ImportMaps maps, string? sourceUserId)
        => MapNullableString(maps.UserIds, sourceUserId);

    /// <summary>
    /// Like ResolveTargetRoleId: the map first, then a target user with the same id, normalized user
    /// name or normalized email; a match is added to the map, no match gives null.
    /// </summary>
    private static string? ResolveTargetUserId(string? sourceUserId, List<IdentityUser> sourceUsers, List<IdentityUser> targetUsers, ImportMaps maps)
    {
        // Null, empty or whitespace ids return null and leave the map unchanged.
        if (string.IsNullOrWhiteSpace(sourceUserId))
        {
            return null;
        }

        if (maps.UserIds.TryGetValue(sourceUserId, out var mappedUserId))
        {
            return mappedUserId;
        }

        // A source id that is not among sourceUsers yields null.
        var sourceUser = sourceUsers.FirstOrDefault(u => u.Id == sourceUserId);
        // Matches are tried by id, then normalized user name, then normalized email, the names
        // compared case-insensitively. A blank name or email on the source user never matches.
        var targetUser = sourceUser is null ? null :
            targetUsers.FirstOrDefault(u => u.Id == sourceUser.Id) ??
            targetUsers.FirstOrDefault(u => !string.IsNullOrWhiteSpace(sourceUser.NormalizedUserName) &&
                                            string.Equals(u.NormalizedUserName, sourceUser.NormalizedUserName, StringComparison.OrdinalIgnoreCase)) ??
            targetUsers.FirstOrDefault(u => !string.IsNullOrWhiteSpace(sourceUser.NormalizedEmail) &&
                                            string.Equals(u.NormalizedEmail, sourceUser.NormalizedEmail, StringComparison.OrdinalIgnoreCase));
        if (targetUser is null)
        {
            return null;
        }

        // Only hits are cached. A miss scans both lists again on the next call.
        maps.UserIds[sourceUserId] = targetUser.Id;
        return targetUser.Id;
    }
}
