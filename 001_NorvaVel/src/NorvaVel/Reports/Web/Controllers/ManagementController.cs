/*
 * Serves the administrative web UI for users, roles, report assignments, report metadata,
 * user-defined fields, database maintenance, statistics and user presence, plus the signed-in
 * user's own profile page. Most actions validate input first: FluentValidation results are merged
 * into ModelState, email domains are checked against tenant rules, and free text is scrubbed with
 * ClearSQLInjection. They then delegate to injected services and answer with full views, partial
 * views that carry a 422 status on validation errors, or DevExtreme DataSourceLoader results that
 * filter, sort and page in memory. Many actions are gated by the authentication mode flags read
 * from authOptions on each call. Invitation emails are sent after the response through a
 * background task queue that resolves its own services from a scope.
 */
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;

using FluentValidation;
using FluentValidation.AspNetCore;
using FluentValidation.Results;


using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Microsoft.EntityFrameworkCore.Storage;

using System.Security.Claims;

using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.DefineFields;
using NorvaVel.Reports.Core.Models.Options;
using NorvaVel.Reports.Database.Entities;
using NorvaVel.Reports.Extensibility;
using NorvaVel.Reports.Services;
using NorvaVel.Reports.Services.Templates;


using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

using NorvaVel.Reports.Web.Controllers.Base;
using NorvaVel.Reports.Web.Extensions;
using NorvaVel.Reports.Web.Hubs;
using NorvaVel.Reports.Web.Models;
using NorvaVel.Reports.Web.Services;
using NorvaVel.Reports.Web.Validators;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using NorvaVel.Reports.Core.Models.Connections;
using System.Text.RegularExpressions;
using System.Text.Json;
using NorvaVel.Reports.Core.Helpers;

namespace NorvaVel.Reports.Web.Controllers;

/// <summary>
/// Class-level Authorize requires a signed-in user for every action. The per-action Authorize(Roles
/// = "Admin") attributes narrow that further. Actions without such an attribute either check
/// IsAdmin at runtime (Index, Roles, Assignments, ReportDefinitions) or are open to any signed-in
/// user (Profile, the profile posts, presence).
/// </summary>
[Authorize]
public class ManagementController : BaseController
{
    private readonly IManagementService managementService;
    private readonly IAvailableReports availableReports;
    private readonly Microsoft.Extensions.Logging.ILogger<ManagementController> logger;
    private readonly IHttpContextAccessor httpContext;
    private readonly IConnectionProfileService connectionProfileService;
    private readonly IDataStoragesService dataStoragesService;
    private readonly UserManager<IdentityUser> userManager;
    private readonly SignInManager<IdentityUser> signInManager;
    /// <summary>
    /// Named queue fetched once in the constructor. InviteUsersSubmit pushes email-sending work
    /// onto it so the mail goes out after the HTTP response has been returned.
    /// </summary>
    private readonly IBackgroundTaskQueue backgroundTaskQueue;

    /// <summary>
    /// IOptions is bound once for the application lifetime. The IsDefault, IsLDAP, IsOIDC, IsOkta
    /// and MFAEnabled flags therefore do not change between requests without a restart.
    /// </summary>
    private readonly IOptions<AuthenticationOptions> authOptions;

    private readonly ISeedData seedData;

    private readonly IWindowsAuthenticationService windowsAuthenticationService;


    private readonly IDatabaseMaintenance databaseMaintenance;

    private readonly IReportSchedulesService reportSchedulesService;
    private readonly IDefinedFieldService definedFieldService;
    private readonly IRegistrationTenantsService registrationTenantsService;
    private readonly RoleManager<IdentityRole> roleManager;
    private readonly IConfiguration configuration;
    private readonly IEmailProfileService emailProfileService;

    private readonly IConfigurationService configurationService;
    /// <summary>
    /// IOptionsSnapshot is recomputed per request. EnableStatistics, EnableUserPresence and
    /// ReportsDefaultRetention therefore reflect configuration as of the current request.
    /// </summary>
    private readonly IOptionsSnapshot<ReportsConfigurationOptions> reportsOptions;
    private readonly IWebReportsImportService webReportsImportService;
    private readonly IUserPresenceService userPresenceService;
    /// <summary>
    /// Instance flag set by GetUsersInRole. ASP.NET Core creates controllers per request, so its
    /// value does not carry over from one request to the next.
    /// </summary>
    private bool UsersLoaded;

    /// <summary>
    /// All dependencies come from DI. Besides plain assignments, the constructor resolves the
    /// background queue by name from the factory.
    /// </summary>
    public ManagementController(
        IManagementService managementService,
        IAvailableReports availableReports,
        ILogService<Log> logService,
        Microsoft.Extensions.Logging.ILogger<ManagementController> logger,
        IHttpContextAccessor httpContext,
        IConnectionProfileService connectionProfileService,
        IDataStoragesService dataStoragesService,
        UserManager<IdentityUser> userManager,
        SignInManager<IdentityUser> signInManager,
        ITaskQueueFactory taskQueueFactory,
        IOptions<AuthenticationOptions> authOptions,
        IWindowsAuthenticationService windowsAuthenticationService,
        ISeedData seedData,
        IDatabaseMaintenance databaseMaintenance,
        IReportSchedulesService reportSchedulesService,
        IDefinedFieldService definedFieldService,
        IRegistrationTenantsService registrationTenantsService,
        RoleManager<IdentityRole> roleManager,
        IConfiguration configuration,
        IEmailProfileService emailProfileService,
        IConfigurationService configurationService,
        IOptionsSnapshot<ReportsConfigurationOptions> reportsOptions,
        IWebReportsImportService webReportsImportService,
        IUserPresenceService userPresenceService
    )
    {
        this.managementService = managementService;
        this.availableReports = availableReports;
        this.logger = logger;
        this.httpContext = httpContext;
        this.connectionProfileService = connectionProfileService;
        this.dataStoragesService = dataStoragesService;
        this.userManager = userManager;
        this.signInManager = signInManager;
        // The queue name must match the name the factory registers. InviteUsersSubmit relies on
        // this queue for every invitation email.
        backgroundTaskQueue = taskQueueFactory.GetTaskQueue("BackgroundTaskQueue");
        this.authOptions = authOptions;
        this.seedData = seedData;
        this.windowsAuthenticationService = windowsAuthenticationService;
        this.databaseMaintenance = databaseMaintenance;
        this.reportSchedulesService = reportSchedulesService;
        this.definedFieldService = definedFieldService;
        this.configuration = configuration;
        this.emailProfileService = emailProfileService;
        this.configurationService = configurationService;
        this.reportsOptions = reportsOptions;
        this.webReportsImportService = webReportsImportService;
        this.userPresenceService = userPresenceService;
        UsersLoaded = false;

        this.registrationTenantsService = registrationTenantsService;
        this.roleManager = roleManager;
    }


    /// <summary>
    /// Index View
    /// </summary>
    public IActionResult Index()
    {
        // IsAdmin is an extension on the HTTP context accessor. Non-admins are sent to their own
        // profile page instead of receiving a 403.
        if (httpContext.IsAdmin())
        {
            return View();
        }

        // Redirect takes a raw relative URL that the browser resolves against the current path.
        // The sibling views use RedirectToAction, which builds the URL from routing.
        return Redirect("Profile");
    }

    /// <summary>
    /// Roles View
    /// </summary>
    public IActionResult Roles()
    {
        if (httpContext.IsAdmin())
        {
            return View();
        }

        return RedirectToAction("Profile");
    }

    /// <summary>
    /// Assignments View
    /// </summary>
    public IActionResult Assignments()
    {
        if (httpContext.IsAdmin())
        {
            return View();
        }

        return RedirectToAction("Profile");
    }

    /// <summary>
    /// ReportDefinitions View
    /// </summary>
    public IActionResult ReportDefinitions()
    {
        if (httpContext.IsAdmin())
        {
            return View();
        }
        return RedirectToAction("Profile");
    }

    /// <summary>
    /// Queue management dashboard.
    /// </summary>
    [Authorize(Roles = "Admin")]
    public IActionResult Queue()
    {
        // The dashboard only exists while statistics are enabled in the current options snapshot.
        // Otherwise the user lands back on Index, where non-admins are redirected further.
        return reportsOptions.Value.EnableStatistics ? View() : RedirectToAction(nameof(Index));
    }

    /// <summary>
    /// Loads Statistics dashboard data for a selected host.
    /// </summary>
    [HttpGet]
    [Authorize(Roles = "Admin")]
    [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
    public async Task<IActionResult> GetQueueSnapshot(
        [FromServices] IQueueMonitoringService queueMonitoringService,
        [FromServices] IStatisticsHistoryService statisticsHistoryService,
        [FromQuery] bool live = true,
        [FromQuery] DateTimeOffset? centerUtc = null,
        [FromQuery]
        DateTimeOffset? windowStartUtc = null,
        [FromQuery] DateTimeOffset? windowEndUtc = null,
        [FromQuery] string? host = null,
        [FromQuery] string? instanceId = null)
    {
        // Returns 404 when statistics are disabled, so polling clients get no data rather than an
        // empty snapshot.
        if (!reportsOptions.Value.EnableStatistics)
        {
            return NotFound();
        }

        // The live in-memory snapshot is taken before the try block. It serves two purposes: it is
        // an input to the history query, and it is the fallback response if that query fails.
        var liveSnapshot = queueMonitoringService.GetSnapshot();
        try
        {
            // All query parameters are copied unchanged into the request. RequestAborted lets a
            // closed browser tab cancel the history lookup.
            var snapshot = await statisticsHistoryService.GetSnapshotAsync(new StatisticsHistoryRequest
            {
                IsLive = live,
                CenterUtc = centerUtc,
                WindowStartUtc = windowStartUtc,
                WindowEndUtc = windowEndUtc,
                Host = host,
                InstanceId = instanceId
            }, liveSnapshot, HttpContext.RequestAborted);

            return Ok(snapshot);
        }
        catch (OperationCanceledException) when (HttpContext.RequestAborted.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure degrades to the in-memory data with a warning, so the dashboard
            // keeps working without persistent history.
            logger.LogWarning(ex, "Persistent Statistics history is unavailable. Serving the live in-memory snapshot.");
            var now = DateTimeOffset.UtcNow;
            // The window is derived from the same parameters the history service would get. The
            // default range ends now and spans DefaultWindowWidth. The width is passed separately
            // for cases where only a center time is given.
            var (start, end) = StatisticsHistoryService.CalculateRangeWindow(
                live,
                windowStartUtc,
                windowEndUtc,
                centerUtc,
                now.Subtract(StatisticsHistoryService.DefaultWindowWidth),
                now,
                StatisticsHistoryService.DefaultWindowWidth);
            // The live snapshot is relabelled so the client treats it as a live view. Retention
            // runs from the window start to now, because nothing older exists in memory.
            liveSnapshot.WindowStartUtc = start;
            liveSnapshot.WindowEndUtc = end;
            liveSnapshot.RetentionStartUtc = start;
            liveSnapshot.RetentionEndUtc = now;
            liveSnapshot.IsLive = true;
            // Only the current process can be reported in this fallback. The host list therefore
            // holds exactly this one name: the process host name, or the machine name when no
            // process info is present.
            liveSnapshot.SelectedHost = liveSnapshot.Process?.HostName ?? Environment.MachineName;
            liveSnapshot.AvailableHosts = new[] { liveSnapshot.SelectedHost };
            return Ok(liveSnapshot);
        }
    }

    /// <summary>
    /// Loads a paged Statistics activity page for a selected host.
    /// </summary>
    [HttpGet]
    [Authorize(Roles = "Admin")]
    [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
    public async Task<IActionResult> GetStatisticsActivities(
        [FromServices] IQueueMonitoringService queueMonitoringService,
        [FromServices] IStatisticsHistoryService statisticsHistoryService,
        [FromQuery] int skip = 0,
        [FromQuery] int take = 100,
        [FromQuery] string? search = null,
        [FromQuery] string? sortField = null,
        [FromQuery] bool sortDescending = true,
        [FromQuery] bool live = true,
        [FromQuery] DateTimeOffset? centerUtc = null,
        [FromQuery]
        DateTimeOffset? windowStartUtc = null,
        [FromQuery] DateTimeOffset? windowEndUtc = null,
        [FromQuery] string? host = null,
        [FromQuery] string? instanceId = null)
    {
        if (!reportsOptions.Value.EnableStatistics)
        {
            return NotFound();
        }

        // Paging (skip defaults to 0, take to 100), search, sort and the time window go straight
        // to the history service. There is no fallback here, so a history failure propagates as an
        // error.
        var activities = await statisticsHistoryService.GetActivitiesAsync(new StatisticsActivityRequest
        {
            Skip = skip,
            Take = take,
            Search = search,
            SortField = sortField,
            SortDescending = sortDescending,
            IsLive = live,
            CenterUtc = centerUtc,
            WindowStartUtc = windowStartUtc,
            WindowEndUtc = windowEndUtc,
            Host = host,
            InstanceId = instanceId
        }, queueMonitoringService.GetSnapshot(), HttpContext.RequestAborted);

        // Only the requested page is returned, together with the total row count, so the client
        // can page without loading every activity.
        return Ok(new { data = activities.Items, totalCount = activities.TotalCount });
    }




    /// <summary>
    /// Profile View
    /// </summary>
    public IActionResult Profile()
    {
        // GetProfile returns a three-part tuple (password form, profile details, message), and the
        // Profile view takes that tuple as its model.
        var profile = GetProfile();
        return View(profile);
    }


    /// <summary>
    /// Builds the Profile view model for the current user. When a posted password model is passed
    /// in, it is reused so entered values come back to the form. Its UserId is always overwritten
    /// from the claim. The message element is always null here, and callers set it on their local
    /// copy of the tuple.
    /// </summary>
    private (ProfilePasswordViewModel, UserUpdateViewModel?, string? message) GetProfile(ProfilePasswordViewModel? password = null)
    {
        UserUpdateViewModel? profile = null;
        var userId = User.FindFirstValue(ClaimTypes.NameIdentifier);
        // Blocks on the async call because this helper is synchronous. The user id comes from the
        // NameIdentifier claim, so the profile always belongs to the caller.
        var userProfile = managementService.GetUserAsync(userId).GetAwaiter().GetResult();
        profile = new UserUpdateViewModel
        {
            Email = userProfile.Email ?? "N/A",
            Name = userProfile.Name,
            UserId = userProfile.CurrentId
        };

        // With no posted model a blank password form is created. In both cases the user id comes
        // from the claims, not from form input.
        var passworReset = password ?? new ProfilePasswordViewModel();
        passworReset.UserId = userId;
        return (passworReset, profile, null);
    }



    /// <summary>
    ///  Reset user password
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ProfilePasswordReset(
   [FromServices] ProfilePasswordValidator validator,
   [FromForm] ProfilePasswordViewModel model)
    {
        // Self-service password change is only allowed when IsDefault is set. Any other
        // authentication mode gets a 400.
        if (!authOptions.Value.IsDefault)
        {
            return BadRequest();
        }

        // The posted UserId is replaced by the caller's claim, so this form can only change the
        // signed-in user's own password.
        model.UserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
        // Validator errors are copied into ModelState, so the IsValid check below covers both
        // binding errors and FluentValidation rules.
        ValidationResult results = validator.Validate(model);
        results.AddToModelState(ModelState, null);

        if (ModelState.IsValid)
        {
            // Verifies the current password and sets the new one. The result carries a success
            // flag and a message shown on failure.
            Result result  = await managementService.UpdatePasswordAsync(model.UserId, model.CurrentPassword, model.Password);

            // A fresh profile is loaded without the posted model, so the password fields come back
            // empty after the attempt.
            var profile = GetProfile();

            if (result.Succeeded)
            {
                // After a successful change the sign-in cookie is reissued from the current user
                // record, so the caller stays signed in with up-to-date claims.
                var user = await userManager.FindByIdAsync(model.UserId);
                if (user is not null)
                {
                    await signInManager.RefreshSignInAsync(user);
                }
                // The tuple is a value copy held in a local, so setting message only affects the
                // model passed to this view.
                profile.message = "Password has been changed successfully";
                return View("Profile", profile);
            }

            ModelState.AddModelError("", result.Message);
            return View("Profile", profile);
        }

        // Invalid input re-renders with the posted model, which keeps the entered values alongside
        // the ModelState errors.
        return View("Profile", GetProfile(model));
    }

    /// <summary>
    /// Reset user e-mail
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ProfileUserUpdate([FromServices] UserUpdateValidator validator, [FromForm] UserUpdateViewModel model)
    {
        if (!authOptions.Value.IsDefault)
        {
            return BadRequest();
        }

        // As with the password form, the caller's identity comes from the claim rather than from
        // the posted UserId.
        model.UserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
        // Only the rules in the "ProfilUpdate" rule set run. The name must match the rule set
        // declared in UserUpdateValidator exactly.
        var results = validator.Validate(model, options =>
        {
            options.IncludeRuleSets("ProfilUpdate");
        });

        results.AddToModelState(ModelState, null);

        if (ModelState.IsValid)
        {
            // Only the id and the email are sent, so a self-service update changes the email
            // address and leaves the name and roles alone.
            var result = await managementService
                .UpdateUserAsync(new UserViewModel()
                {
                    CurrentId = model.UserId,
                    Email = model.Email,
                });
            if (result.Succeeded)
            {
                var profile  = GetProfile();
                profile.message = "Your email has been updated";
                logger.LogApplication("ManagementController | Profile Updated:" + model.Name, LogApplicationType.Background);

                return View("Profile", profile);
            }
            else
            {
                var profile = GetProfile();
                ModelState.AddModelError("", result.Message);
                return View("Profile", profile);
            }
        }
        else
        {
            // The view is rebuilt from stored values, and the validation messages stay in
            // ModelState for display.
            return View("Profile", GetProfile());
        }
    }

    /// <summary>
    /// Assign role to users
    /// </summary>
    /// <param name="roleId"></param>
    /// <param name="selectedUsersIds"></param>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public IActionResult AssignUsersToRole(string roleId, string selectedUsersIds)
    {
        try
        {
            // The comma list is split with empty entries dropped. For example, "u1,,u2" gives
            // ["u1","u2"], and null or blank input gives an empty array.
            var usersids = !string.IsNullOrWhiteSpace(selectedUsersIds)
                ? selectedUsersIds.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries)
                : Array.Empty<string>();
            if (selectedUsersIds == null)
            {
                usersids = Array.Empty<string>();
            }

            // A missing roleId skips the assignment entirely but still answers 200.
            if (!string.IsNullOrEmpty(roleId))
            {
                // Blocks on the async service call. The raw comma list is written to the log so
                // the requested ids can be traced.
                managementService.AssignUsersToRole(roleId, usersids).GetAwaiter().GetResult();
                logger.LogApplication($"ManagementController | Assigned users ({selectedUsersIds ?? string.Empty}) to the role:{roleId}",
                    LogApplicationType.WebReports);
            }
            return Ok();
        }
        catch (Exception e)
        {
            logger.LogApplication(e, $"Error (AssignUsersToRole): {LoggerNames.ManagementController} | {e.Message}", new LogAction
            {
                ApplicationType = LogApplicationType.WebReports,
                ErrorType = LogErrorType.Error
            });
            return BadRequest(e.Message);
        }
    }

    /// <summary>
    /// Gets the users into role.
    /// </summary>
    /// <param name="roleId">The role id.</param>
    /// <param name="roleName">Name of the role.</param>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public IActionResult AddUsersToRole(string roleId, string roleName)
    {
        // The partial receives the (roleId, roleName) tuple as its model. It only renders the user
        // picker and assigns nothing.
        return PartialView("Partials/_UsersRole", (roleId, roleName));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public async Task<object> GetConnectionProfileInRole(DataSourceLoadOptions loadOptions)
    {
        // All connection profiles are loaded, and DataSourceLoader then applies the grid's filter,
        // sort and paging in memory.
        IEnumerable<ConnectionProfileSelectionViewModel> connectionProfile = await connectionProfileService.GetConnectionProfileSelectionsAsync().ConfigureAwait(false);
        return DataSourceLoader.Load(connectionProfile, loadOptions);
    }

    /// <summary>
    /// Gets the users in role.
    /// </summary>
    /// <param name="loadOptions">The load options.</param>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public object GetUsersInRole(DataSourceLoadOptions loadOptions)
    {
        // The role id comes from a request parameter read through the base class's GetParameter
        // helper, not from the bound loadOptions.
        string roleId = GetParameter<string>("roleId");
        var users = managementService.GetUsersInRole(roleId).GetAwaiter().GetResult();
        // Marks this controller instance as having loaded users. The flag lives only as long as
        // this request.
        UsersLoaded = true;
        return DataSourceLoader.Load(users, loadOptions);
    }

    /// <summary>
    /// Assign Active Directory users
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public IActionResult AddDomainUsers()
    {
        // Outside LDAP mode this throws instead of returning a result. Nothing in this action
        // catches the exception.
        if (!authOptions.Value.IsLDAP)
        {
            throw new ArgumentException("Permission denied");
        }

        return PartialView("Partials/_UsersWindows");
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public IActionResult AssignDomainUsers(string[] selectedUsersIds, string[] roles)
    {
        try
        {
            // At least one account and a non-null first role are required. Otherwise the call
            // returns early with a message.
            if (selectedUsersIds is not { Length: > 0 } ||
                roles is not { Length: > 0 } ||
                roles[0] == null)
            {
                Response.StatusCode = 422;
                return BadRequest("Please provide users account and default roles.");
            }

            //for Active Directory
            if (authOptions.Value.IsLDAP && selectedUsersIds is { Length: > 0 })
            {
                // Each selected domain account is wrapped as an InviteEmail, so the same service
                // method serves both this action and InviteUsersSubmit.
                var emails = selectedUsersIds.Select(s => new InviteEmail { Value = s });
                // The invitation text links to the site root, built from the current request's
                // scheme and host.
                var appUrl = $"{HttpContext.Request.Scheme}://{HttpContext.Request.Host}";
                // The template's [@InvitationLink] placeholder is replaced with the site URL
                // before the text goes to the account service.
                var emailText = EmailTemplates.InvitationWindows().Replace("[@InvitationLink]", appUrl);
                // Blocks until all domain accounts are created. An exception is caught below and
                // returned as a 400.
                windowsAuthenticationService.CreateUsersFromWindowsAccountAsync(emails, roles, emailText).GetAwaiter().GetResult();
            }

            return Ok();
        }
        catch (Exception e)
        {
            logger.LogApplication(e, $"Error (AssignDomainUsers): {LoggerNames.ManagementController} | {e.Message}", new LogAction
            {
                ApplicationType = LogApplicationType.WebReports,
                ErrorType = LogErrorType.Error
            });
            return BadRequest(e.Message);
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public object GetUsersFromDomain(DataSourceLoadOptions loadOptions)
    {
        // Starts from an empty list, so non-LDAP modes return an empty grid result instead of an
        // error.
        var users = new List<Item>();

        if (authOptions.Value.IsLDAP)
        {
            users = windowsAuthenticationService.GetDomainUsers().ToList();
        }

        return DataSourceLoader.Load(users, loadOptions);
    }

    /// <summary>
    /// Gets the roles.
    /// </summary>
    /// <param name="loadOptions">The load options.</param>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public async Task<object> GetRoles(DataSourceLoadOptions loadOptions, [FromServices] ExtensionRoleAccessService extensionRoleAccess)
    {
        // Roles are sorted by their Value (the role name) before being enriched. The same sorted
        // list is then paged by DataSourceLoader.
        var roles = await managementService.GetRolesAsync();
        var rolesList = roles.OrderBy(l => l.Value).ToList();
        // The static functionality data is applied first, then extension role access
        // asynchronously. Both work on the same list instance, which is returned afterwards.
        RoleFunctionalityService.Populate(rolesList);
        await extensionRoleAccess.PopulateAsync(rolesList, HttpContext.RequestAborted);
        return DataSourceLoader.Load(rolesList, loadOptions);
    }

    /// <summary>
    /// Adds the role.
    /// </summary>
    /// <param name="values">The values.</param>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> AddRole(string values)
    {
        // The grid posts the new row as a JSON string. Only its Value field is used, as the role
        // name.
        var model = Newtonsoft.Json.JsonConvert.DeserializeObject<Item>(values);
        // The service result carries the failure message, which is logged and returned with a 400.
        var result = await managementService.CreateRoleAsync(model.Value);
        if (result.Succeeded)
        {
            logger.LogApplication("ManagementController | Added New Role: " + model.Value, LogApplicationType.WebReports);
            return Ok();
        }

        logger.LogApplication("ManagementController | Error Adding Role: " + result.Message, LogApplicationType.WebReports, LogErrorType.Error);
        return BadRequest(result.Message);
    }

    /// <summary>
    /// Deletes the role.
    /// </summary>
    /// <param name="key">The key.</param>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> DeleteRole(string key)
    {
        // The role is looked up before deletion so its name can still be logged afterwards. The
        // lookup blocks and filters the full role list by Id in memory.
        var role = managementService.GetRolesAsync().GetAwaiter().GetResult().Where(r => r.Id.Equals(key)).FirstOrDefault();
        var result = await managementService.DeleteRoleAsync(key);
        if (result.Succeeded)
        {
            logger.LogApplication("ManagementController | Deleted Role: " + role.Name, LogApplicationType.WebReports);
            return Ok();
        }
        logger.LogApplication("ManagementController | Error Deleting Role: " + result.Message, LogApplicationType.WebReports, LogErrorType.Error);
        return BadRequest(result.Message);
    }

    /// <summary>
    /// Gets the users.
    /// </summary>
    /// <param name="loadOptions">The load options.</param>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public object GetUsers(DataSourceLoadOptions loadOptions)
    {
        // Every user is loaded into memory. Presence fields are then set on each one before
        // DataSourceLoader pages the list.
        var users = managementService.GetUsersAsync().GetAwaiter().GetResult().ToList();
        var presenceEnabled = reportsOptions.Value.EnableUserPresence;
        if (presenceEnabled)
        {
            // Viewing the user list counts as activity for the viewing admin. The activity is
            // recorded under a source key built from "request:" plus the connection id.
            var userId = UserPresenceIdentity.GetUserId(User);
            if (!string.IsNullOrWhiteSpace(userId))
            {
                userPresenceService.Heartbeat(userId, "request:" + HttpContext.Connection.Id);
            }
        }

        // For each user, IsEmailActivated mirrors IsActive. Presence fields are filled only while
        // presence is enabled; otherwise PresenceTrackingStartedUtc is null and IsOnline and
        // LastActivityUtc keep their defaults.
        foreach (var user in users)
        {
            user.PresenceEnabled = presenceEnabled;
            user.IsEmailActivated = user.IsActive;
            user.PresenceTrackingStartedUtc = presenceEnabled ? userPresenceService.TrackingStartedUtc : null;
            if (presenceEnabled)
            {
                var presence = userPresenceService.GetSnapshot(user.CurrentId);
                user.IsOnline = presence.IsOnline;
                user.LastActivityUtc = presence.LastActivityUtc;
            }
        }
        return DataSourceLoader.Load(users, loadOptions);
    }

    /// <summary>
    ///  Gets the user update form.
    /// </summary>
    /// <param name="userId">The user id.</param>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> UserUpdate(string userId)
    {
        // Copies the stored user into the edit-form model, including defined-field selections and
        // connection profiles, and renders the update partial.
        var userExisting = await managementService.GetUserAsync(userId);
        var user = new UserUpdateViewModel()
        {
            Name = userExisting.Name,
            Email = userExisting.Email,
            Roles = userExisting.Role,
            UserId = userExisting.CurrentId,
            DefineFields = userExisting.DefineFields,
            SelectedDefineFieldsIds = userExisting.SelectedDefineFieldsIds,
            NewDefineFieldsIds = userExisting.NewDefineFieldsIds,
            SelectedConnectionProfiles = userExisting.SelectedConnectionProfiles,
            HasPublisherRole = userExisting.HasPublisherRole
        };
        return PartialView("Partials/_UserUpdate", user);
    }

    /// <summary>
    /// Updates the user role submit.
    /// </summary>
    /// <param name="validator">The validator.</param>
    /// <param name="model">The model.</param>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> UserUpdateSubmit([FromServices] UserUpdateValidator validator, UserUpdateViewModel model)
    {
        // Only the "UserUpdate" rule set runs. Its errors are merged into ModelState before the
        // mode-specific check below.
        var results = validator.Validate(model, options =>
       {
           options.IncludeRuleSets("UserUpdate");
       });

        results.AddToModelState(ModelState, null);

        // The service model is built before validation is checked. A null role list becomes an
        // empty array, so the service always receives a non-null Role.
        var user = new UserViewModel()
        {
            CurrentId = model.UserId,
            Email = model.Email,
            Role = model.Roles ?? Array.Empty<string>(),
            NewDefineFieldsIds = model.NewDefineFieldsIds,
            SelectedDefineFieldsIds = model.SelectedDefineFieldsIds,
            SelectedConnectionProfiles = model.SelectedConnectionProfiles,
        };
        // The user is read before the update, and this record supplies the user name for the log
        // lines that follow.
        var userInfo = await userManager.FindByIdAsync(user.CurrentId);

        // Validation errors only block the update outside LDAP mode. In LDAP mode the submission
        // continues to the tenant domain check even when rules failed.
        if (!authOptions.Value.IsLDAP)
        {
            if (!ModelState.IsValid)
            {
                Response.StatusCode = 422;
                return PartialView("Partials/_UserUpdate", model);
            }
        }

        // user.NewDefineFieldsIds points at the same Item objects, and Item is a class. Scrubbing
        // the values here therefore also changes what UpdateUserAsync receives.
        if (model.NewDefineFieldsIds is not null && model.NewDefineFieldsIds.Any())
        {
            foreach (var item in model.NewDefineFieldsIds)
            {
                // ClearSQLInjection returns a tuple. When found is set, a log line is written; in
                // every case the cleaned value replaces the original.
                var sqlInjection = item.Value.ClearSQLInjection();
                if (sqlInjection.found)
                {
                    logger.LogApplication($"{LoggerNames.ManagementController} | SQL Injection detected. {sqlInjection.Message}", LogApplicationType.WebReports);
                }

                item.Value = sqlInjection.value;
            }
        }
        var email = user.Email;

        // The email domain must pass the tenant licence check. A failing domain returns the form
        // with 422 before any change is saved.
        var isEmailDomainValid = registrationTenantsService.CheckIfEmailDomainIsValid(email);
        if (!isEmailDomainValid)
        {
            ModelState.AddModelError("Email", "User email domain is not valid, check tenants license validation.");
            Response.StatusCode = 422;
            logger.LogApplication($"{LoggerNames.ManagementController} | Error updating user: {user.Email}, User email domain is not valid, check tenants license validation.", LogApplicationType.WebReports);
            return PartialView("Partials/_UserUpdate", model);
        }
        else
        {
            var result = await managementService.UpdateUserAsync(user);
            if (!result.Succeeded)
            {
                // Service errors are added to ModelState so the re-rendered partial can show them
                // next to the form.
                ModelState.AddErrorsMessages(result);
                Response.StatusCode = 422;
                logger.LogApplication($"{LoggerNames.ManagementController} | Error updating user: {userInfo.UserName}, {result.Message}", LogApplicationType.WebReports);
                return PartialView("Partials/_UserUpdate", model);
            }
        }

        logger.LogApplication($"{LoggerNames.ManagementController} | Updated user: {userInfo.UserName}", LogApplicationType.WebReports);
        // The user is reloaded after the update so the JSON reflects the stored name, email, roles
        // and EmailConfirmed state, not the posted values.
        var updatedUserInfo = await userManager.FindByIdAsync(user.CurrentId);
        var roles = await userManager.GetRolesAsync(updatedUserInfo);
        var result_model = new UserViewModel()
        {
            CurrentId = updatedUserInfo.Id,
            Name = updatedUserInfo.UserName,
            Email = updatedUserInfo.Email,
            Role = roles.ToArray(),
            IsActive = updatedUserInfo.EmailConfirmed,
            PresenceEnabled = reportsOptions.Value.EnableUserPresence,
            PresenceTrackingStartedUtc = reportsOptions.Value.EnableUserPresence ? userPresenceService.TrackingStartedUtc : null
        };
        // Presence data is added the same way as in GetUsers, so the returned row matches the
        // grid's row shape.
        if (result_model.PresenceEnabled)
        {
            var presence = userPresenceService.GetSnapshot(result_model.CurrentId);
            result_model.IsOnline = presence.IsOnline;
            result_model.LastActivityUtc = presence.LastActivityUtc;
        }
        return Json(result_model);
    }


    /// <summary>
    /// Reset users MFA
    /// </summary>
    /// <param name="userId"></param>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> ResetMFA(string userId)
    {
        // Nothing happens unless an id is given and MFA is enabled. The action answers 200 either
        // way, including for an unknown user.
        if (!string.IsNullOrEmpty(userId) && authOptions.Value.MFAEnabled)
        {
            IdentityUser? user = await userManager.FindByIdAsync(userId);
            if (user is not null)
            {
                logger.LogApplication("ManagementController | Reset MFA: " + user.UserName, LogApplicationType.WebReports);
                // Two-factor is turned off, then the authenticator key is removed. The key is
                // stored under the provider and token names the default Identity store uses, so
                // the user must enrol an authenticator again.
                await userManager.SetTwoFactorEnabledAsync(user, false);
                await userManager.RemoveAuthenticationTokenAsync(user, "[AspNetUserStore]", "AuthenticatorKey");
            }
        }

        return Ok();
    }

    /// <summary>
    /// Users the password change.
    /// </summary>
    /// <param name="userId">The user id.</param>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> UserPasswordChange(string userId)
    {
        if (!authOptions.Value.IsDefault)
        {
            return BadRequest();
        }
        var user = await userManager.FindByIdAsync(userId);
        if (user is null)
        {
            return NotFound();
        }

        // Fills in the current lockout state, plus a force-change flag read from the
        // "NorvaVel.ForcePasswordChange" claim. A claim value of "true" or "True" sets the flag;
        // "yes" or a missing claim leaves it false.
        var user_password_reset = new PasswordResetViewModel()
        {
            UserId = userId,
            IsLockedOut = await userManager.IsLockedOutAsync(user),
            LockoutEnd = await userManager.GetLockoutEndDateAsync(user),
            ForcePasswordChange = (await userManager.GetClaimsAsync(user)).Any(claim => claim.Type == "NorvaVel.ForcePasswordChange" && bool.TryParse(claim.Value, out var forcePasswordChange) && forcePasswordChange)
        };
        return PartialView("Partials/_UserPasswordChange", user_password_reset);
    }

    /// <summary>
    /// Admin clears Identity lockout without changing password.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> UserUnlock(string userId)
    {
        if (!authOptions.Value.IsDefault)
        {
            return BadRequest();
        }

        var user = await userManager.FindByIdAsync(userId);
        if (user is null)
        {
            return NotFound();
        }

        // Clearing both fields ends the lockout and resets the failed-attempt counter, so the next
        // wrong password does not relock the account immediately. The password is unchanged.
        user.LockoutEnd = null;
        user.AccessFailedCount = 0;

        var result = await userManager.UpdateAsync(user);
        if (!result.Succeeded)
        {
            // Identity errors are returned as a 422 with just their descriptions.
            return UnprocessableEntity(result.Errors.Select(error => error.Description));
        }

        logger.LogApplication(
            $"{LoggerNames.ManagementController} | Admin unlocked user: {user.UserName}",
            LogApplicationType.WebReports);

        return Ok();
    }

    /// <summary>
    /// Check User Report Schedule
    /// </summary>
    /// <param name="userId"></param>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public IActionResult CheckUserReportScheduler(string userId)
    {
        // Reports whether the user owns schedules, so the delete dialog can offer to reassign
        // them.
        var hasReports = reportSchedulesService.CheckUserReportScheduler(userId);
        var user = userManager.FindByIdAsync(userId).GetAwaiter().GetResult();

        // The display name falls back from user name to email to the raw id, so the dialog renders
        // even for an id that cannot be found.
        string displayName = user?.UserName ?? user?.Email ?? userId;

        var result = (userId, displayName, hasReports);
        return PartialView("Partials/_UserDelete", result);
    }

    /// <summary>
    /// Delete user and reassign schedules
    /// </summary>
    /// <param name="userId"></param>
    /// <param name="newUserId"></param>
    /// <param name="reassign"></param>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public IActionResult DeleteUserAndReassignReportScheduler(string userId, string newUserId, bool? reassign)
    {
        var currentUser = userManager.FindByIdAsync(userId).GetAwaiter().GetResult();

        // Reassignment only happens when reassign is explicitly true. Null and false both go
        // straight to deletion.
        if (reassign.HasValue && reassign.Value)
        {
            // Reassignment without a target re-renders the delete partial with 422. It uses the
            // same (userId, displayName, hasReports) tuple as CheckUserReportScheduler, so the
            // view's model type matches.
            if (string.IsNullOrEmpty(newUserId))
            {
                ModelState.AddModelError("NewUserId", "Please select new User");
                Response.StatusCode = 422;

                var hasReports = reportSchedulesService.CheckUserReportScheduler(userId);
                string displayName = currentUser?.UserName ?? currentUser?.Email ?? userId;
                var resultWithError = (userId, displayName, hasReports);

                return PartialView("Partials/_UserDelete", resultWithError);
            }
            else
            {
                var newUser = userManager.FindByIdAsync(newUserId).GetAwaiter().GetResult();
                logger.LogApplication($@"{LoggerNames.ManagementController} | Re-assigning schedules to new user before deleting user: {currentUser.UserName}. Newly assigned user:{newUser.UserName}", LogApplicationType.WebReports);
                // Schedules are moved while both users still exist, before the old user is deleted
                // below.
                reportSchedulesService.ReassignScheduledReports(userId, newUserId);
            }
        }

        logger.LogApplication($"{LoggerNames.ManagementController} | Deleting User: {currentUser.UserName}", LogApplicationType.WebReports);

        // Deletion runs last, after any reassignment. A failure returns the service message with a
        // 400.
        Result result = managementService.DeleteUserAsync(userId).GetAwaiter().GetResult();
        if (!result.Succeeded)
        {
            return BadRequest(result.Message);
        }
        return Ok();
    }

    /// <summary>
    /// User passwrod change submit.
    /// </summary>
    /// <param name="validator">The validator.</param>
    /// <param name="model">The model.</param>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> UserPasswordChangeSubmit([FromServices] PasswordResetValidator validator, [FromForm] PasswordResetViewModel model)
    {

        if (!authOptions.Value.IsDefault)
        {
            return BadRequest();
        }

        var user = await userManager.FindByIdAsync(model.UserId);
        if (user is null)
        {
            return NotFound();
        }

        // The lockout state is reloaded from the store before validation. The validator and any
        // re-rendered partial then see current values rather than whatever the form posted.
        model.IsLockedOut = await userManager.IsLockedOutAsync(user);
        model.LockoutEnd = await userManager.GetLockoutEndDateAsync(user);
        var result = validator.Validate(model);
        result.AddToModelState(ModelState, null);

        logger.LogApplication($"SettingsController | User Password Updated", LogApplicationType.WebReports);

        if (!ModelState.IsValid)
        {
            Response.StatusCode = 422;
            return PartialView("Partials/_UserPasswordChange", model);
        }

        //Reset user password
        var updatePasswordResult = await managementService.UpdatePasswordAsync(model.UserId, model.Password, model.ForcePasswordChange);
        if (!updatePasswordResult.Succeeded)
        {
            ModelState.AddErrorsMessages(updatePasswordResult);
            Response.StatusCode = 422;
            return PartialView("Partials/_UserPasswordChange", model);
        }

        return Ok();
    }

    /// <summary>
    /// Adds the user.
    /// </summary>
    /// <param name="values">The values.</param>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> AddUser(string values, List<Item> newDefineFieldsIds, int[] selectedConnectionProfiles, [FromServices] PasswordValidator validator)
    {
        // User creation is allowed when either IsDefault or IsOIDC is set, unlike UpdateUser,
        // which requires IsDefault.
        if (!authOptions.Value.IsDefault && !authOptions.Value.IsOIDC)
        {
            return BadRequest();
        }

        // The same JSON is deserialized twice: once as the user model, and once as a password
        // model so the password fields can be validated by PasswordValidator.
        var model = Newtonsoft.Json.JsonConvert.DeserializeObject<UserViewModel>(values);
        // The return value is ignored, but any data-annotation errors stay in ModelState. They are
        // reported together with the password errors by the check below.
        TryValidateModel(model);

        var password = Newtonsoft.Json.JsonConvert.DeserializeObject<PasswordResetViewModel>(values);
        ValidationResult results = validator.Validate(password);
        results.AddToModelState(ModelState, null);
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState.GetFullErrorMessage());
        }

        // Connection profile ids come from a separate form field and replace whatever the JSON
        // carried.
        var newSelectedConnectionProfiles = selectedConnectionProfiles;
        model.SelectedConnectionProfiles = newSelectedConnectionProfiles;

        // Defined-field values are scrubbed the same way as in UserUpdateSubmit. Only a non-empty
        // list is attached to the model; otherwise the value from the JSON is kept.
        if (newDefineFieldsIds is not null && newDefineFieldsIds.Any())
        {
            foreach (var item in newDefineFieldsIds)
            {
                var sqlInjection = item.Value.ClearSQLInjection();
                if (sqlInjection.found)
                {
                    logger.LogApplication($"{LoggerNames.ManagementController} | SQL Injection detected. {sqlInjection.Message}", LogApplicationType.WebReports);
                }

                item.Value = sqlInjection.value;
            }
            model.NewDefineFieldsIds = newDefineFieldsIds;
        }

        var email = model.Email;
        // The tenant domain check runs before creation, so a disallowed domain never reaches the
        // service.
        var isEmailDomainValid = registrationTenantsService.CheckIfEmailDomainIsValid(email);
        if (!isEmailDomainValid)
        {
            logger.LogApplication($"{LoggerNames.ManagementController} | Error creating user: {model.Name}, User email domain is not valid, check tenants license validation.", LogApplicationType.WebReports);
            return BadRequest("User email domain is not valid, check tenants license validation.");
        }
        else
        {

            var result = await managementService.CreateUserAsync(model);
            if (result.Succeeded)
            {
                logger.LogApplication($"{LoggerNames.ManagementController} | Created user: {model.Name}", LogApplicationType.WebReports);
                return Ok();
            }

            logger.LogApplication($"{LoggerNames.ManagementController} | Error creating user: {model.Name}, {result.Message}",
                LogApplicationType.WebReports);

            return BadRequest(result.Message);
        }
    }

    /// <summary>
    /// Update the user
    /// </summary>
    /// <param name="values"></param>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> UpdateUser(string values)
    {
        if (!authOptions.Value.IsDefault)
        {
            return BadRequest();
        }

        var model = Newtonsoft.Json.JsonConvert.DeserializeObject<UserViewModel>(values);
        // Only data-annotation validation applies here; no FluentValidation rule set runs for this
        // update.
        var isValid = TryValidateModel(model);

        if (!isValid)
        {
            return BadRequest(ModelState.GetFullErrorMessage());
        }

        var email = model.Email;
        var isEmailDomainValid = registrationTenantsService.CheckIfEmailDomainIsValid(email);
        if (!isEmailDomainValid)
        {
            logger.LogApplication($"{LoggerNames.ManagementController} | Error creating user: {model.Name}, User email domain is not valid, check tenants license validation.", LogApplicationType.WebReports, LogErrorType.Error);
            return BadRequest("User email domain is not valid, check tenants license validation.");
        }
        else
        {
            var result = await managementService.UpdateUserAsync(model);
            if (result.Succeeded)
            {
                return Ok();
            }

            return BadRequest(result.Message);
        }

    }

    /// <summary>
    /// Invite users view.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public IActionResult InviteUsers()
    {
        // Invitations are not offered in Okta mode.
        if (authOptions.Value.IsOkta)
        {
            return BadRequest();
        }

        // A missing email profile is shown as a warning in the partial. The dialog still opens.
        if (!emailProfileService.Exists())
        {
            ModelState.AddModelError("Email Profile", "Please configure your Email Profile first, user invitation emails will NOT be sent.");
        }

        return PartialView("Partials/_InviteUsers");
    }

    /// <summary>
    /// Invites the users.
    /// </summary>
    /// <param name="emails">The emails.</param>
    /// <param name="roles">The roles.</param>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> InviteUsersSubmit([FromServices] InviteEmailListValidator validator, string emails, string[] roles, int[] selectedConnectionProfiles)
    {
        if (authOptions.Value.IsOkta)
        {
            return BadRequest();
        }

        // At least one email and a non-null first role are required. The error key and text depend
        // on whether the mode is LDAP.
        if (string.IsNullOrEmpty(emails) ||
            roles is not { Length: > 0 } ||
            roles[0] == null)
        {
            if (authOptions.Value.IsLDAP)
            {
                ModelState.AddModelError("Users", "Please provide users AD accounts and select default roles.");
            }
            else
            {
                ModelState.AddModelError("Emails", "Please provide users emails and select default roles.");
            }

            Response.StatusCode = 422;
            // The original text is passed back as the model so the textarea keeps what the admin
            // typed.
            return PartialView("Partials/_InviteUsers", emails);
        }

        try
        {
            // In IsDefault mode this error also makes ModelState invalid. The IsValid check below
            // then stops every invitation with 422 until an email profile is configured.
            if (!emailProfileService.Exists())
            {
                ModelState.AddModelError("Email Profile", "Please configure your Email Profile first, user invitation emails will NOT be sent.");
            }

            var model = emails.Trim().Replace(" ", "").Replace("\n", "").Split(";", StringSplitOptions.RemoveEmptyEntries)
                .Select(s => new InviteEmail { Value = s })
                .ToList();

            if (authOptions.Value.IsDefault)
            {
                var results = validator.Validate(model);
                results.AddToModelState(ModelState, null);
                // The domain check stops at the first disallowed address, so at most one domain
                // error is added.
                foreach (var item in model)
                {
                    var emailDomainValid = registrationTenantsService.CheckIfEmailDomainIsValid(item.Value);
                    if (!emailDomainValid)
                    {
                        logger.LogApplication($"{LoggerNames.ManagementController} | Error creating user: {item.Value}, User email domain is not valid, check tenants license validation.", LogApplicationType.WebReports, LogErrorType.Error);
                        ModelState.AddModelError("Emails", "User email domain is not valid, check tenants license validation.");

                        break;
                    }
                }

                foreach (var inviteEmail in model)
                {
                    // Each address is compared case-insensitively against existing Identity users.
                    // The first match adds an error and ends the scan.
                    var existingIdentityUser = userManager.Users.FirstOrDefault(u => u.Email.ToLower() == inviteEmail.Value.ToLower());

                    if (existingIdentityUser is not null)
                    {
                        logger.LogApplication($"{LoggerNames.ManagementController} | Error creating user: {inviteEmail.Value}, User email is already assigned to existing profile.", LogApplicationType.WebReports, LogErrorType.Error);
                        ModelState.AddModelError("Emails", "User email (" + inviteEmail.Value + ") is already assigned to existing profile. Please remove it from invitation list.");
                        break;
                    }
                }

                if (!ModelState.IsValid)
                {
                    Response.StatusCode = 422;
                    return PartialView("Partials/_InviteUsers", emails);
                }

                // Users are created one by one, and each email is queued right after its account
                // succeeds. If a later creation fails, the earlier users stay created and their
                // emails stay queued.
                foreach (var m in model)
                {
                    var activationURL = $"{HttpContext.Request.Scheme}://{HttpContext.Request.Host}/Home/Activation";
                    var invitedEmail = m.Value;
                    // Request data such as the inviter id and activation URL is captured before
                    // queuing. The background work runs after the request has ended.
                    var inviterUserId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
                    // Role ids are mapped to role names only for the log text. The account itself
                    // receives the role ids.
                    var selectedRoles = roles is null ? string.Empty : string.Join(",", roleManager.Roles.WhereEqualsAny(roles, r => r.Id).Select(r => r.Name));
                    var selectedConnections = selectedConnectionProfiles is null ? string.Empty : string.Join(",", selectedConnectionProfiles);

                    var userViewModel = new UserViewModel()
                    {
                        Email = m.Value,
                        Role = roles,
                        SelectedConnectionProfiles = selectedConnectionProfiles
                    };

                    var result = await managementService
                    .CreateUserInvitationAccountAsync(userViewModel);

                    if (result.Succeeded)
                    {
                        logger.LogApplication(
                            $"{LoggerNames.ManagementController} | Invite email queued for user: {invitedEmail}, roles: {selectedRoles}, connections: {selectedConnections}",
                            LogApplicationType.Background,
                            userId: inviterUserId);

                        // The work item receives a cancellation token and its own service scope,
                        // which the using block disposes. Services are resolved from that scope
                        // because request-scoped instances are gone by the time this runs.
                        await backgroundTaskQueue.QueueAsync(async (tokne, scope) =>
                        {
                            using (scope)
                            {
                                try
                                {
                                    var configurationServiceScope = scope.ServiceProvider.GetRequiredService<IConfigurationService>();
                                    var emailText = configurationServiceScope.GetEmailTemplate();

                                    var userManagerScope = scope.ServiceProvider.GetService<UserManager<IdentityUser>>();
                                    var emailSenderScope = scope.ServiceProvider.GetService<IEmailSender>();
                                    var dataProtectionProvider = scope.ServiceProvider.GetService<IDataProtectionProvider>();
                                    var keyVaultService = scope.ServiceProvider.GetService<IKeyVaultService>();
                                    // The protector purpose comes from the key vault service's
                                    // Default value. Whatever decodes the i parameter must use the
                                    // same purpose.
                                    var dataProtectorScope = dataProtectionProvider.CreateProtector(keyVaultService.Default);

                                    // The account created above is looked up again by email inside
                                    // the scope, because the controller's services cannot be used
                                    // here.
                                    var existingUser = await userManagerScope.FindByEmailAsync(userViewModel.Email);
                                    var u = existingUser;

                                    // The link carries a protected form of the user id rather than
                                    // the raw id, plus URL-encoded email-confirmation and
                                    // password-reset tokens.
                                    var userId = dataProtectorScope.Protect(u.Id);
                                    var code = userManagerScope.GenerateEmailConfirmationTokenAsync(u).GetAwaiter().GetResult();
                                    var token = userManagerScope.GeneratePasswordResetTokenAsync(u).GetAwaiter().GetResult();
                                    var approveLink = $"{activationURL}/?e={WebUtility.UrlEncode(code)}&t={WebUtility.UrlEncode(token)}&i={userId}";
                                    var emailText1 = emailText.Replace("[@InvitationLink]", approveLink);
                                    // Send returns a success flag, and both outcomes are logged
                                    // against the inviter.
                                    var mailResults = emailSenderScope.Send(u.Email, "WebReports - Account activation", emailText1);

                                    if (mailResults)
                                    {
                                        logger.LogApplication(
                                            $"{LoggerNames.ManagementController} | Invite email sent to user: {u.Email}",
                                            LogApplicationType.Background,
                                            userId: inviterUserId);
                                    }
                                    else
                                    {
                                        logger.LogApplication(
                                            $"{LoggerNames.ManagementController} | Invite email failed for user: {invitedEmail}",
                                            LogApplicationType.Background,
                                            LogErrorType.Error,
                                            userId: inviterUserId);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    logger.LogApplication(
                                        $"{LoggerNames.ManagementController} | Invite email failed for user: {invitedEmail}. Error: {ex.Message}",
                                        LogApplicationType.Background,
                                        LogErrorType.Error,
                                        userId: inviterUserId);
                                }
                            }
                        });
                    }
                    else
                    {
                        ModelState.AddErrorsMessages(result);
                        Response.StatusCode = 422;
                        return PartialView("Partials/_InviteUsers", emails);
                    }
                }
            }

            // The LDAP path is independent of the IsDefault block above and hands the parsed
            // address list to the domain account service.
            if (authOptions.Value.IsLDAP)
            {
                //for Active Directory
                var appUrl = $"{HttpContext.Request.Scheme}://{HttpContext.Request.Host}";
                var emailText = EmailTemplates.InvitationWindows().Replace("[@InvitationLink]", appUrl);

                await windowsAuthenticationService.CreateUsersFromWindowsAccountAsync(model, roles, emailText);
            }

            return Ok();
        }
        catch (Exception e)
        {
            logger.LogApplication(e, $"Error (InviteUsers): {LoggerNames.ManagementController} | {e.Message}", new LogAction
            {
                ApplicationType = LogApplicationType.WebReports,
                ErrorType = LogErrorType.Error
            });
            ModelState.AddModelError("Error", e.Message);
            Response.StatusCode = 422;
            return PartialView("Partials/_InviteUsers", emails);
        }
    }

    /// <summary>
    /// Syncs the users from okta.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public IActionResult SyncUsers()
    {
        // Sync is refused in IsDefault mode. In any other mode the synchronous Okta sync runs
        // inside the request.
        if (authOptions.Value.IsDefault)
        {
            return BadRequest();
        }

        seedData.SyncUsersFromOkta();
        return Ok();
    }


    /// <summary>
    /// Reports the assignment.
    /// </summary>
    /// <param name="reportName">The report name.</param>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public IActionResult ReportAssignment(string reportName = null)
    {
        var model = new ReportItem { Name = reportName };
        // The dialog starts with the configured default retention as the expiration.
        model.Expiration = reportsOptions.Value.ReportsDefaultRetention;
        return PartialView("Partials/_ReportAssignment", model);
    }

    /// <summary>
    /// Reports the assignment submit.
    /// </summary>
    /// <param name="validator">The validator.</param>
    /// <param name="model">The model.</param>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> ReportAssignmentSubmit([FromServices] ReportItemValidator validator, [FromForm] ReportItem model)
    {
        // Names are resolved in order: the Names list, then the single Name, then none. Blanks and
        // exact duplicates are removed. For example, Names ["A","A"," "] gives ["A"]. The result
        // is only used for log text.
        var reportNames = (model.Names is not null && model.Names.Any()
                ? model.Names
                : !string.IsNullOrWhiteSpace(model.Name)
                    ? new[] { model.Name }
                    : Array.Empty<string>())
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct()
            .ToArray();
        var reportNamesForLog = string.Join(", ", reportNames);

        // Model-binding errors are discarded, so only ReportItemValidator decides whether the
        // submission is valid.
        ModelState.Clear();
        var results = validator.Validate(model);
        results.AddToModelState(ModelState, null);

        if (!ModelState.IsValid)
        {
            Response.StatusCode = 422;
            return PartialView("Partials/_ReportAssignment", model);
        }

        // The whole posted model goes to the service, which reports failure through its result
        // rather than throwing.
        var result = await availableReports.AddReportAssignment(model);

        if (!result.Succeeded)
        {
            logger.LogApplication(
                $"{LoggerNames.ManagementController} | Error adding Report Assignment: {reportNamesForLog}",
                LogApplicationType.WebReports,
                LogErrorType.Error);

            ModelState.AddErrorsMessages(result);
            Response.StatusCode = 422;
            return PartialView("Partials/_ReportAssignment", model);
        }
        else
        {
            logger.LogApplication(
                $"{LoggerNames.ManagementController} | Added New Report Assignment: {reportNamesForLog}",
                LogApplicationType.WebReports);
        }

        return Ok();
    }

    /// <summary>
    /// Gets the report assignments.
    /// </summary>
    /// <param name="loadOptions">The load options.</param>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public object GetReportItems(DataSourceLoadOptions loadOptions)
    {
        var roles = new List<string>();
        string selectedRole = GetParameter<string>("selectedRole");
        string selectedReport = GetParameter<string>("selectedReport");

        // All assignments are loaded and then filtered in memory by role and report.
        var result = availableReports.GetAllReportsAssignments(true);

        if (selectedRole is not null)
        {
            // A comma list selects several roles. For example, "Admin,Users" keeps assignments for
            // either role. This match is case-sensitive, unlike GetReportAssignmentSummaries.
            if (selectedRole.Contains(","))
            {
                roles = selectedRole.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
            else
            {
                roles.Add(selectedRole);
            }

            result = result.Where(r => roles.Contains(r.Role)).ToList();
        }

        if (!string.IsNullOrWhiteSpace(selectedReport))
        {
            // The report filter compares ViewId case-insensitively.
            result = result.Where(r => string.Equals(r.ViewId, selectedReport, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        return DataSourceLoader.Load(result, loadOptions);
    }

    /// <summary>
    /// Records that the current signed-in user is still active in the UI.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> UserPresenceHeartbeat(
        string? connectionId,
        [FromServices] IHubContext<UserPresenceHub, IUserPresenceClient> presenceHub)
    {
        // While presence is disabled, client heartbeats get 204 and change nothing.
        if (!reportsOptions.Value.EnableUserPresence)
        {
            return NoContent();
        }

        // Returns 401 when no user id can be derived from the principal.
        var userId = UserPresenceIdentity.GetUserId(User);
        if (string.IsNullOrWhiteSpace(userId))
        {
            return Unauthorized();
        }

        // Each browser connection is tracked as its own source, prefixed "http:". A null
        // connectionId gives the bare "http:" key.
        var presence = userPresenceService.Heartbeat(userId, "http:" + connectionId);
        // Every heartbeat is broadcast to the observers group, so open user lists update without
        // polling.
        await presenceHub.Clients.Group("UserPresenceObservers").PresenceChanged(presence).ConfigureAwait(false);

        return Json(presence);
    }

    /// <summary>
    /// Records a browser tab disconnect. Other tabs and SignalR connections may keep the user online.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> UserPresenceDisconnected(
        string? connectionId,
        [FromServices] IHubContext<UserPresenceHub, IUserPresenceClient> presenceHub)
    {
        if (!reportsOptions.Value.EnableUserPresence)
        {
            return NoContent();
        }

        var userId = UserPresenceIdentity.GetUserId(User);
        if (string.IsNullOrWhiteSpace(userId))
        {
            return Unauthorized();
        }

        // Only the "http:" source for this connection is removed. The returned presence is
        // broadcast so observers see the user's resulting state.
        var presence = userPresenceService.Disconnected(userId, "http:" + connectionId);
        await presenceHub.Clients.Group("UserPresenceObservers").PresenceChanged(presence).ConfigureAwait(false);

        return NoContent();
    }

    /// <summary>
    /// Gets grouped report assignment summaries for administrative listings.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public object GetReportAssignmentSummaries(DataSourceLoadOptions loadOptions)
    {
        var selectedRole = GetParameter<string>("selectedRole");
        var selectedReport = GetParameter<string>("selectedReport");
        // Flags arrive as strings. Only "true", compared case-insensitively, turns them on; any
        // other value or a missing value leaves them off.
        var includeDetails = string.Equals(GetParameter<string>("includeDetails"), "true", StringComparison.OrdinalIgnoreCase);
        var selectionRequired = string.Equals(GetParameter<string>("selectionRequired"), "true", StringComparison.OrdinalIgnoreCase);

        var assignments = availableReports.GetAllReportsAssignments(true);
        // When selection is required but no role was chosen, the result is deliberately empty
        // instead of listing every assignment.
        if (selectionRequired && string.IsNullOrWhiteSpace(selectedRole))
        {
            assignments = Array.Empty<ReportItem>();
        }
        else if (!string.IsNullOrWhiteSpace(selectedRole))
        {
            // Role names are trimmed, blanks are dropped, and matching is case-insensitive. For
            // example, " Admin , ,users" gives {Admin, users}.
            var roles = selectedRole.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries)
                .Select(role => role.Trim())
                .Where(role => role.Length > 0)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            assignments = assignments.Where(assignment => roles.Contains(assignment.Role)).ToList();
        }

        if (!string.IsNullOrWhiteSpace(selectedReport))
        {
            assignments = assignments.Where(assignment => string.Equals(
                assignment.ViewId,
                selectedReport,
                StringComparison.OrdinalIgnoreCase)).ToList();
        }

        // Assignments are grouped per report by ViewId, falling back to Name and then to Id when
        // ViewId is blank.
        var summaries = assignments
            .GroupBy(assignment => !string.IsNullOrWhiteSpace(assignment.ViewId)
                ? assignment.ViewId
                : !string.IsNullOrWhiteSpace(assignment.Name) ? assignment.Name : assignment.Id)
            .Select(group =>
            {
                // The first non-blank name in the group becomes the title, or "Unnamed report" if
                // there is none.
                var reportName = group.Select(assignment => assignment.Name)
                    .FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) ?? "Unnamed report";
                var connections = group.Select(assignment => assignment.ConnectionName)
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(value => value)
                    .ToArray();
                var types = group.Select(assignment => assignment.Type)
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(value => value)
                    .ToArray();
                var roles = group.Select(assignment => assignment.Role)
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(value => value)
                    .ToArray();
                // Access labels are built per assignment. For example, null gives "No expiration",
                // 1 gives "1 day" and 30 gives "30 days". Duplicates are removed and the original
                // order is kept.
                var access = group.Select(assignment => assignment.Expiration is null
                        ? "No expiration"
                        : $"{assignment.Expiration} day{(assignment.Expiration.Value == 1 ? string.Empty : "s")}")
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                // Each list is also joined with spaces into a single summary string. Full
                // assignment rows are included only when includeDetails is set, ordered by
                // connection, type and role.
                return new ReportAssignmentSummaryViewModel
                {
                    SummaryKey = group.Key,
                    Name = reportName,
                    Connections = connections,
                    Types = types,
                    Roles = roles,
                    Access = access,
                    ConnectionsSummary = string.Join(" ", connections),
                    TypesSummary = string.Join(" ", types),
                    RolesSummary = string.Join(" ", roles),
                    PolicySummary = string.Join(" ", access),
                    Assignments = includeDetails
                        ? group.OrderBy(assignment => assignment.ConnectionName)
                            .ThenBy(assignment => assignment.Type)
                            .ThenBy(assignment => assignment.Role)
                            .ToArray()
                        : Array.Empty<ReportItem>()
                };
            })
            .OrderBy(summary => summary.Name)
            .ToList();

        return DataSourceLoader.Load(summaries, loadOptions);
    }

    /// <summary>
    /// Gets the report names.
    /// </summary>
    /// <param name="loadOptions">The load options.</param>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public object GetReportNames(DataSourceLoadOptions loadOptions)
    {
        var result = availableReports.GetReportsNamesAsync().GetAwaiter().GetResult();
        // Sorting by name is skipped only for an empty result.
        if (result.Any())
        {
            result = result.OrderBy(l => l.Name).ToList();
        }

        return DataSourceLoader.Load(result, loadOptions);
    }

    /// <summary>
    /// Gets the connections names.
    /// </summary>
    /// <param name="loadOptions">The load options.</param>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public async Task<object> GetConnectionsNames(DataSourceLoadOptions loadOptions)
    {
        var result = await connectionProfileService.GetAvailableConnectionProfilesAsync().ConfigureAwait(false);
        return DataSourceLoader.Load(result, loadOptions);
    }

    /// <summary>
    /// Gets the report types.
    /// </summary>
    /// <param name="loadOptions">The load options.</param>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public object GetReportTypes(DataSourceLoadOptions loadOptions)
    {
        // A fixed list of report types in which Id and Value are the same text.
        var result = new List<Item>
        {
            new() { Id = "Finished Report", Value = "Finished Report" },
            new() { Id = "Visualize", Value = "Visualize" },
            new() { Id = "Detail Grid", Value = "Detail Grid" },
            new() { Id = "Summary Grid", Value = "Summary Grid" }
        };
        return DataSourceLoader.Load(result, loadOptions);
    }


    /// <summary>
    ///  Checks the reports attached to a report.
    /// </summary>
    /// <param name="keys">The keys.</param>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public IActionResult CheckReportsAssignments(string keys)
    {
        if (keys is not null)
        {
            // parse keys
            var keysArray = keys.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            // Keys must be integers. For example, "3,5" gives [3,5], while a non-numeric entry
            // makes int.Parse throw, and nothing in this action catches it.
            var items = Array.ConvertAll(keysArray, int.Parse);

            var result = dataStoragesService.CheckReportsAssignments(items);
            var hasSchedules = reportSchedulesService.CheckAssignmentsReportScheduler(items);
            return Ok(new { hasDataStorage = result, hasSchedules });
        }
        // A null key list reports neither storage nor schedules.
        return Ok(new { hasDataStorage = false, hasSchedules = false });
    }

    /// <summary>
    /// Check Report Scheduler by Report Assignmed
    /// </summary>
    /// <param name="key"></param>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public IActionResult CheckReportManagementScheduler(string key)
    {
        // A blank key short-circuits to false without calling the schedule service.
        var hasSchedules = !string.IsNullOrWhiteSpace(key) && reportSchedulesService.CheckReportScheduler(key);
        return Ok(new { hasSchedules });
    }

    /// <summary>
    ///  Deletes the reports.
    /// </summary>
    /// <param name="keys">The keys.</param>
    /// <exception cref="System.Exception"></exception>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public void DeleteReports(string keys, bool deleteSchedules = false)
    {
        if (keys is not null)
        {
            // parse keys
            var keysArray = keys.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            var items = Array.ConvertAll(keysArray, int.Parse);

            // Schedules are removed before the assignments when requested.
            if (deleteSchedules)
            {
                reportSchedulesService.DeleteSchedulesByAssignments(items);
            }

            // Each assignment is read before deletion so its name, role and connection can be
            // logged.
            foreach (var id in items)
            {
                var reportItem = availableReports.GetReportAssignments(id);
                logger.LogApplication(
                    $"{LoggerNames.ManagementController} | Deleting report assignment: ID:{id}, Name: {reportItem.Name}, Role: {reportItem.Role}, Connection: {reportItem.ConnectionName}.",
                    LogApplicationType.WebReports);
            }

            var result = availableReports.DeleteReportsAssignments(items).GetAwaiter().GetResult();
            if (!result.Succeeded)
            {
                // As a void action, success yields an empty 200. A failed result is thrown and
                // reaches the client as a server error.
                throw new Exception(result.Message);
            }
        }
    }

    /// <summary>
    /// Reportses the management.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public object ReportsManagement()
    {
        return PartialView("Partials/_ReportsManagement", new ReportItem());
    }

    /// <summary>
    /// Gets the reports management.
    /// </summary>
    /// <param name="loadOptions">The load options.</param>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public async Task<object> GetReportsManagement(DataSourceLoadOptions loadOptions)
    {
        var result = await availableReports.GetReportsManagementAsync();
        return DataSourceLoader.Load(result, loadOptions);
    }

    /// <summary>
    ///  Delete Report.
    /// </summary>
    /// <param name="key">The key.</param>
    [HttpPost]
    [HttpDelete]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public void DelReportsManagement(string key, bool deleteSchedules = false)
    {
        if (!string.IsNullOrEmpty(key))
        {
            // The report description is read before deletion for the log line. Schedules go first
            // when deleteSchedules is set.
            var report = availableReports.GetReportInfo(key);
            logger.LogApplication($"{LoggerNames.ManagementController} | Deleting report: " + report + ".", LogApplicationType.WebReports);
            if (deleteSchedules)
            {
                reportSchedulesService.DeleteSchedulesByReport(key);
            }

            availableReports.DeleteReportsManagement(key);
        }
    }

    /// <summary>
    /// Update Report
    /// </summary>
    /// <param name="key"></param>
    /// <param name="values"></param>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public IActionResult UpdateReportsManagement(string key, string values)
    {
        var newValue = Newtonsoft.Json.JsonConvert.DeserializeObject<ReportManagement>(values);

        // The update only runs when the posted JSON carries a non-empty category or description.
        // Otherwise nothing changes and 200 is still returned.
        if (!string.IsNullOrEmpty(newValue.Category) || !string.IsNullOrEmpty(newValue.Description))
        {
            var report = availableReports.GetReportInfo(key);
            logger.LogApplication($"{LoggerNames.ManagementController} | Updating report: {report}.",
                LogApplicationType.WebReports);
            // The route key sets ViewId and overrides any ViewId in the JSON. The info is read
            // again afterwards to log the stored result.
            newValue.ViewId = key;
            availableReports.UpdateReportsManagement(newValue);
            report = availableReports.GetReportInfo(key);
            logger.LogApplication($"{LoggerNames.ManagementController} | Updated report to: {report}.",
                LogApplicationType.WebReports);
        }

        return Ok();
    }


    [HttpGet]
    [Authorize(Roles = "Admin")]
    public IActionResult Maintenance()
    {
        try
        {
            // Only the size written to tr is used; the method's return value is ignored.
            databaseMaintenance.IsDatabaseExceed(out var tr);
            var databaseStats = databaseMaintenance.GetCurrentStatistics();
            var statusMessage = (string?)null;
            bool showDatabaseStats = true;
            // Statistics are hidden when the configured DatabaseType is exactly "MYSQL" or
            // "ORACLE". Any other value shows them.
            if (configuration.GetSection("DatabaseType").Value is "MYSQL" or "ORACLE")
                showDatabaseStats = false;
            // The tuple order must match the Maintenance view's model type: stats, size,
            // threshold, message and visibility flag.
            return View((databaseStats, tr, databaseMaintenance.MaintenanceOptions.NotificationThreshold, statusMessage, showDatabaseStats));
        }
        catch (Exception e)
        {
            logger.LogApplication(e, $"Error (Maintenance): {LoggerNames.ManagementController} | {e.Message}", new LogAction
            {
                ApplicationType = LogApplicationType.WebReports,
                ErrorType = LogErrorType.Error
            });
            return BadRequest(e.Message);
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public IActionResult MaintenanceShrink()
    {
        (DBStatistics databaseStats, decimal size, decimal notificationThreshold, string statusMessage, bool showDatabaseStats) viewModel = default!;
        try
        {
            // Shrink runs first, so the size and statistics read afterwards reflect the shrunk
            // database.
            databaseMaintenance.Shrink();
            databaseMaintenance.IsDatabaseExceed(out var tr);
            var databaseStats = databaseMaintenance.GetCurrentStatistics();
            var statusMessage = "Shrink has been executed over database successfully";

            bool showDatabaseStats = true;
            if (configuration.GetSection("DatabaseType").Value is "MYSQL" or "ORACLE")
                showDatabaseStats = false;
            viewModel = (databaseStats, tr, databaseMaintenance.MaintenanceOptions.NotificationThreshold, statusMessage, showDatabaseStats);

            logger.LogApplication($"{LoggerNames.ManagementController} | DB shrink competed", LogApplicationType.WebReports);

            return View("Maintenance", viewModel);
        }
        catch (Exception e)
        {
            logger.LogApplication(e, $"Error (MaintenanceShrink): {LoggerNames.ManagementController} | {e.Message}", new LogAction
            {
                ApplicationType = LogApplicationType.WebReports,
                ErrorType = LogErrorType.Error
            });
            ModelState.AddModelError("Error", e.Message);
            return View("Maintenance", viewModel);
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public IActionResult StartWebReportsImport(WebReportsImportRequest request)
    {
        try
        {
            var userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            // Starting the import returns a status object right away. GetWebReportsImportStatus
            // later reports progress for a job id.
            var status = webReportsImportService.StartImport(request, userId);
            return Ok(status);
        }
        catch (Exception e)
        {
            logger.LogApplication(e, $"Error (StartWebReportsImport): {LoggerNames.ManagementController} | {e.Message}", new LogAction
            {
                ApplicationType = LogApplicationType.WebReports,
                ErrorType = LogErrorType.Error,
                ErrorId = 434,
                UserId = User?.FindFirstValue(ClaimTypes.NameIdentifier)
            });
            return BadRequest(e.Message);
        }
    }

    [HttpGet]
    [Authorize(Roles = "Admin")]
    public IActionResult GetWebReportsImportStatus(Guid jobId)
    {
        return Ok(webReportsImportService.GetStatus(jobId));
    }


    /// <summary>
    /// Defined fields view.
    /// </summary>
    [Authorize(Roles = "Admin")]
    public IActionResult DefinedFields()
    {
        return View();
    }

    /// <summary>
    /// Gets the defined fields.
    /// </summary>
    /// <param name="loadOptions">The load options.</param>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public object GetDefinedFields(DataSourceLoadOptions loadOptions)
    {
        // The "userId" request parameter is passed to GetAll as its condition.
        string condition = GetParameter<string>("userId");
        var results = definedFieldService.GetAll(condition);
        return DataSourceLoader.Load(results, loadOptions);
    }

    /// <summary>
    ///  Adds the defined field.
    /// </summary>
    /// <param name="values">The values.</param>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public IActionResult AddDefinedField(string values)
    {
        try
        {
            var newValue = Newtonsoft.Json.JsonConvert.DeserializeObject<DefinedField>(values);

            // JSON that deserializes to null adds nothing but still answers 200.
            if (newValue is not null)
            {
                // ValidateUDF throws a plain Exception for a missing name or query identifier. The
                // general catch below turns it into a 400 with that message.
                ValidateUDF(newValue);

                // Name, query identifier and description are each scrubbed, and a log line is
                // written when something was found.
                var name = newValue.Name.ClearSQLInjection();
                if (name.found)
                {
                    logger.LogApplication($"{LoggerNames.ManagementController} | SQL Injection detected. {name.Message}", LogApplicationType.WebReports);
                }

                newValue.Name = name.value;

                var queryIdentifier = newValue.QueryIdentifier.ClearSQLInjection();
                if (queryIdentifier.found)
                {
                    logger.LogApplication($"{LoggerNames.ManagementController} | SQL Injection detected. {queryIdentifier.Message}", LogApplicationType.WebReports);
                }

                // Question marks are also removed from the query identifier after scrubbing. For
                // example, "ab?c" becomes "abc".
                newValue.QueryIdentifier = queryIdentifier.value.Replace("?", string.Empty);

                var description = newValue.Description.ClearSQLInjection();
                if (description.found)
                {
                    logger.LogApplication($"{LoggerNames.ManagementController} | SQL Injection detected.  {description.Message}", LogApplicationType.WebReports);
                }

                newValue.Description = description.value;

                definedFieldService.AddDefineField(newValue.Name, newValue.QueryIdentifier, newValue.Description);
                logger.LogApplication($"{LoggerNames.ManagementController} | Added defined field: " + newValue.Name, LogApplicationType.WebReports);
            }

            return Ok();
        }
        catch (DbUpdateException ex)
        {
            // The inner exception usually holds the database message. It is mapped to friendlier
            // text when it names a unique index.
            var errorMsg = ex.InnerException is not null ? ex.InnerException.Message : ex.Message;
            errorMsg = ParseUDFduplicationErrorMsg(errorMsg);
            return BadRequest(errorMsg);
        }
        catch (Exception ex)
        {
            var errorMsg = ex.InnerException is not null ? ex.InnerException.Message : ex.Message;
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    ///  Deletes the defined field.
    /// </summary>
    /// <param name="key">The key.</param>
    [HttpPost]
    [HttpDelete]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public void DelDefinedField(int key)
    {
        // Non-positive keys are ignored silently, and the void action still answers 200.
        if (key > 0)
        {
            definedFieldService.Delete(key);
            logger.LogApplication($"{LoggerNames.ManagementController} | deleted defined field: {key}", LogApplicationType.WebReports);
        }
    }

    /// <summary>
    /// Updates the defined field.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <param name="values">The values.</param>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "Admin")]
    public IActionResult UpdateDefinedField(int key, string values)
    {
        try
        {
            var newValue = Newtonsoft.Json.JsonConvert.DeserializeObject<DefinedField>(values);
            // JSON that deserializes to null fails inside ValidateUDF. The general catch below
            // returns that error as a 400.
            ValidateUDF(newValue);

            // The route key sets the id and overrides any Id in the JSON.
            newValue.Id = key;

            var name = newValue.Name.ClearSQLInjection();
            if (name.found)
            {
                logger.LogApplication($"{LoggerNames.ManagementController} | SQL Injection detected. {name.Message}", LogApplicationType.WebReports);
            }

            newValue.Name = name.value;

            var queryIdentifier = newValue.QueryIdentifier.ClearSQLInjection();
            if (queryIdentifier.found)
            {
                logger.LogApplication($"{LoggerNames.ManagementController} | SQL Injection detected. {queryIdentifier.Message}", LogApplicationType.WebReports);
            }

            newValue.QueryIdentifier = queryIdentifier.value.Replace("?", string.Empty);

            var description = newValue.Description.ClearSQLInjection();
            if (description.found)
            {
                logger.LogApplication($"{LoggerNames.ManagementController} | SQL Injection detected. {description.Message}", LogApplicationType.WebReports);
            }

            newValue.Description = description.value;

            definedFieldService.UpdateDefineField(newValue.Id, newValue.Name, newValue.QueryIdentifier, newValue.Description);
            logger.LogApplication($"{LoggerNames.ManagementController} | Updated defined field: " + newValue.Name, LogApplicationType.WebReports);

            return Ok();
        }
        catch (DbUpdateException ex)
        {
            var errorMsg = ex.InnerException is not null ? ex.InnerException.Message : ex.Message;
            errorMsg = ParseUDFduplicationErrorMsg(errorMsg);
            return BadRequest(errorMsg);
        }
        catch (Exception ex)
        {
            var errorMsg = ex.InnerException is not null ? ex.InnerException.Message : ex.Message;
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Only null or empty values are rejected. Whitespace-only names pass this check.
    /// </summary>
    private static void ValidateUDF(DefinedField model)
    {
        if (string.IsNullOrEmpty(model.Name))
        {
            throw new Exception("UDF Name is required");
        }

        if (string.IsNullOrEmpty(model.QueryIdentifier))
        {
            throw new Exception("UDF Query Identifier is required");
        }
    }

    /// <summary>
    /// Parses database constraint messages into user-facing text.
    /// </summary>
    /// <param name="msg">Database error message.</param>
    /// <returns>A friendlier error message.</returns>
    private string ParseUDFduplicationErrorMsg(string msg)
    {
        // Matches the unique index names in the database message. If both appear, the
        // query-identifier text wins because it is checked second. Any other message is returned
        // unchanged.
        if (!string.IsNullOrEmpty(msg))
        {
            if (msg.Contains("IX_DefinedFields_Name"))
            {
                msg = "Entered Name value already exists. You can't insert a duplicated UDF Name.";
            }

            if (msg.Contains("IX_DefinedFields_QueryIdentifier"))
            {
                msg = "Entered Query Identifier value already exists. You can't insert duplicated UDF Query Identifier.";
            }

        }
        return msg;
    }
}
