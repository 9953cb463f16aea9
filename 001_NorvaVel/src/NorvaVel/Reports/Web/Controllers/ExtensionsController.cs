/*
 * Admin-only area under Settings/Extensions that shows the state of customer extension modules and
 * lets an administrator install, uninstall and configure them. Index gathers installed records,
 * marketplace listings, refresh-job state, per-module settings and role mappings, catching
 * failures per source so that one broken source yields a message or a missing entry instead of a
 * failed page. The POST actions check the module against the catalog where needed, call one
 * service, store the outcome in TempData so it survives the redirect, and send the browser back to
 * Index. ExtensionDiagnosticsViewModel carries everything Index collected to the view.
 */
using NorvaVel.Reports.Web.Extensions.CustomerModules;
using NorvaVel.Reports.Web.Controllers.Base;
using NorvaVel.Reports.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace NorvaVel.Reports.Web.Controllers;

/// <summary>
/// Diagnostic inventory for customer modules.
/// </summary>
[Authorize(Roles = "Admin")]
[Route("Settings/Extensions")]
public sealed class ExtensionsController : BaseController
{
    /// <summary>
    /// Source of module descriptors: Index lists all of them, and the settings and role actions use
    /// TryGet so that an unknown id is answered with 404 before any service is called.
    /// </summary>
    private readonly ExtensionCatalog catalog;
    private readonly ExtensionEntitlementSnapshotAccessor entitlements;
    private readonly ExtensionJobStateStore jobStateStore;
    private readonly ExtensionSettingsService extensionSettingsService;
    private readonly ExtensionPermissionService extensionPermissionService;
    private readonly ExtensionMarketplaceClient marketplaceClient;
    private readonly InstalledExtensionService installedExtensionService;
    private readonly ExtensionPackageInstaller packageInstaller;
    private readonly IExtensionSchemaManager extensionSchemaManager;
    private readonly ILogger<ExtensionsController> logger;

    public ExtensionsController(
        ExtensionCatalog catalog,
        ExtensionEntitlementSnapshotAccessor entitlements,
        ExtensionJobStateStore jobStateStore,
        ExtensionSettingsService extensionSettingsService,
        ExtensionPermissionService extensionPermissionService,
        ExtensionMarketplaceClient marketplaceClient,
        InstalledExtensionService installedExtensionService,
        ExtensionPackageInstaller packageInstaller,
        IExtensionSchemaManager extensionSchemaManager,
        ILogger<ExtensionsController> logger)
    {
        this.catalog = catalog;
        this.entitlements = entitlements;
        this.jobStateStore = jobStateStore;
        this.extensionSettingsService = extensionSettingsService;
        this.extensionPermissionService = extensionPermissionService;
        this.marketplaceClient = marketplaceClient;
        this.installedExtensionService = installedExtensionService;
        this.packageInstaller = packageInstaller;
        this.extensionSchemaManager = extensionSchemaManager;
        this.logger = logger;
    }

    /// <summary>
    /// The empty template makes this the GET handler for the route prefix itself.
    /// </summary>
    [HttpGet("")]
    public async Task<IActionResult> Index([FromQuery] string? tab = null)
    {
        // Any value other than "available" (compared case-insensitively), including null, selects
        // the installed tab; for example, tab=AVAILABLE gives "available" and tab=foo gives
        // "installed".
        var activeTab = string.Equals(tab, "available", StringComparison.OrdinalIgnoreCase)
            ? "available"
            : "installed";
        var extensions = catalog.GetAll();
        // The lists start empty so the model is still complete when a read below fails.
        IReadOnlyList<Database.Entities.InstalledExtension> installedExtensions = [];
        IReadOnlyList<AvailableExtension> availableExtensions = [];
        var marketplaceMessage = string.Empty;
        try
        {
            // Every exception type is caught here. On failure the installed list stays empty and
            // the message is set, and on the available tab that message is overwritten if the
            // marketplace read fails too, because both share one field.
            installedExtensions = await installedExtensionService
                .GetAllAsync(HttpContext.RequestAborted)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            marketplaceMessage = "Installed-extension records are temporarily unavailable.";
            logger.LogWarning(exception, "Installed extension records could not be read.");
        }
        if (activeTab == "available")
        {
            try
            {
                // The marketplace fetch and the schema apply run only on the available tab and
                // share one try block. If GetAvailableAsync throws, ApplyAsync is skipped; if
                // ApplyAsync throws, the listing already loaded is kept.
                availableExtensions = await marketplaceClient
                    .GetAvailableAsync(HttpContext.RequestAborted)
                    .ConfigureAwait(false);
                await extensionSchemaManager.ApplyAsync(HttpContext.RequestAborted).ConfigureAwait(false);
            }
            catch (Exception exception) when (
                exception is ExtensionMarketplaceException or HttpRequestException)
            {
                marketplaceMessage = exception.Message;
                logger.LogWarning(
                    exception,
                    "The extension marketplace could not be loaded.");
            }
        }
        IReadOnlyList<ExtensionJobStateSnapshot> jobs = [];
        var jobStateMessage = string.Empty;
        // Job state is read only when at least one module is active; otherwise jobs stays empty
        // and no message is shown.
        if (extensions.Any(static snapshot => snapshot.Status == ExtensionLoadStatus.Active))
        {
            try
            {
                jobs = await jobStateStore
                    .GetAllAsync(HttpContext.RequestAborted)
                    .ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                jobStateMessage = "Refresh-job status is temporarily unavailable.";
                logger.LogWarning(exception, "Extension refresh-job diagnostics could not be read.");
            }
        }

        // Keys ignore case, so a module id matches its entry whatever its casing.
        var extensionSettings = new Dictionary<string, ExtensionSettingsEditorSnapshot>(StringComparer.OrdinalIgnoreCase);
        // Only modules whose manifest declares at least one setting or connection get an editor. A
        // failure for one module is logged and leaves that module out of the dictionary, and the
        // loop continues with the rest.
        foreach (var extension in extensions.Where(static item => item.Manifest is not null &&
            (item.Manifest.Settings.Count > 0 || item.Manifest.Connections.Count > 0)))
        {
            try
            {
                extensionSettings[extension.Id] = await extensionSettingsService
                    .GetAsync(extension.Id, HttpContext.RequestAborted).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                logger.LogWarning(exception, "Extension settings could not be loaded. Module={ModuleId}.", extension.Id);
            }
        }
        var extensionRoleMappings = new Dictionary<string, ExtensionRoleMappingEditorSnapshot>(StringComparer.OrdinalIgnoreCase);
        // With a null manifest, Permissions.Count is a null int?, and comparing null with 0 is
        // false, so those modules are skipped.
        foreach (var extension in extensions.Where(static item => item.Manifest?.Permissions.Count > 0))
        {
            try
            {
                extensionRoleMappings[extension.Id] = await extensionPermissionService
                    .GetEditorAsync(extension.Id, HttpContext.RequestAborted).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                logger.LogWarning(exception, "Extension role mappings could not be loaded. Module={ModuleId}.", extension.Id);
            }
        }

        // Entitlement is read from the accessor's Current value at the moment the page is
        // rendered.
        return View(new ExtensionDiagnosticsViewModel
        {
            Entitlement = entitlements.Current,
            Extensions = extensions,
            Jobs = jobs,
            JobStateMessage = jobStateMessage,
            ExtensionSettings = extensionSettings,
            ExtensionRoleMappings = extensionRoleMappings,
            ActiveTab = activeTab,
            AvailableExtensions = availableExtensions,
            InstalledExtensions = installedExtensions,
            MarketplaceMessage = marketplaceMessage
        });
    }

    [HttpPost("{extensionId}/role-mappings")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SaveRoleMapping(
        string extensionId,
        [FromForm] string roleId,
        [FromForm] string revision,
        [FromForm] string[] permissions)
    {
        // An unknown id, or a module without a manifest, gets 404 before anything is saved.
        if (!catalog.TryGet(extensionId, out var extension) || extension.Manifest is null)
        {
            return NotFound();
        }
        if (extension.Manifest.Permissions.Count == 0)
        {
            return BadRequest("This extension does not declare role-mappable permissions.");
        }
        try
        {
            // A null permissions array is sent as an empty set, so the role is saved with no
            // permissions. The revision is passed through for the service's conflict check, and
            // the user name may be null.
            await extensionPermissionService.SaveRoleAsync(
                    extensionId,
                    roleId,
                    permissions ?? [],
                    revision,
                    User.Identity?.Name,
                    HttpContext.RequestAborted)
                .ConfigureAwait(false);
            TempData["ExtensionSettingsMessage"] = extension.DisplayName + " role mapping was saved.";
        }
        catch (ExtensionSettingsValidationException exception)
        {
            TempData["ExtensionSettingsError"] = exception.Message;
        }
        catch (ExtensionSettingsConflictException exception)
        {
            TempData["ExtensionSettingsError"] = exception.Message;
        }
        // Returns to the Index URL followed by a fragment; for example, the id "sales" gives
        // "#extension-sales-roles".
        return Redirect(Url.Action(nameof(Index)) + "#extension-" + extensionId + "-roles");
    }

    [HttpPost("install")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Install(
        [FromForm] string extensionId,
        [FromForm] string version)
    {
        try
        {
            var result = await packageInstaller
                .InstallAsync(
                    extensionId,
                    version,
                    User.Identity?.Name,
                    HttpContext.RequestAborted)
                .ConfigureAwait(false);
            TempData["ExtensionMarketplaceMessage"] = result.Message;
        }
        catch (Exception exception) when (
            exception is ExtensionMarketplaceException or IOException or UnauthorizedAccessException)
        {
            // IO and access failures are described by ExtensionStoragePreflight.DescribeFailure,
            // while marketplace exceptions show their own message.
            TempData["ExtensionMarketplaceError"] = exception is IOException
                or UnauthorizedAccessException
                ? ExtensionStoragePreflight.DescribeFailure(exception)
                : exception.Message;
            logger.LogWarning(
                exception,
                "Extension installation failed. Extension={ExtensionId} Version={Version}",
                extensionId,
                version);
        }
        // Returns to the available tab both after success and after a handled failure.
        return RedirectToAction(nameof(Index), new { tab = "available" });
    }

    [HttpPost("{extensionId}/uninstall")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Uninstall(string extensionId)
    {
        try
        {
            var result = await packageInstaller
                .UninstallAsync(
                    extensionId,
                    User.Identity?.Name,
                    HttpContext.RequestAborted)
                .ConfigureAwait(false);
            TempData["ExtensionMarketplaceMessage"] = result.Message;
        }
        catch (Exception exception) when (
            exception is ExtensionMarketplaceException or IOException or UnauthorizedAccessException)
        {
            TempData["ExtensionMarketplaceError"] = exception is IOException
                or UnauthorizedAccessException
                ? ExtensionStoragePreflight.DescribeFailure(exception)
                : exception.Message;
            logger.LogWarning(
                exception,
                "Extension uninstall staging failed. Extension={ExtensionId}",
                extensionId);
        }
        // After an uninstall the browser returns to the installed tab, whatever the outcome.
        return RedirectToAction(nameof(Index), new { tab = "installed" });
    }

    [HttpPost("{extensionId}/settings")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SaveSettings(string extensionId, [FromForm] string revision)
    {
        // These are the same checks as in SaveRoleMapping: 404 for an unknown or manifest-less
        // module, and 400 when the manifest declares no settings and no connections.
        if (!catalog.TryGet(extensionId, out var extension) || extension.Manifest is null)
        {
            return NotFound();
        }
        if (extension.Manifest.Settings.Count == 0 && extension.Manifest.Connections.Count == 0)
        {
            return BadRequest("This extension does not declare configurable settings or connections.");
        }

        // The form is read by hand because its field names are built from the manifest's keys
        // rather than bound to parameters.
        var form = await Request.ReadFormAsync(HttpContext.RequestAborted).ConfigureAwait(false);
        var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var setting in extension.Manifest.Settings)
        {
            // For example, the key "timeout" is read from the field "setting:timeout".
            var fieldName = "setting:" + setting.Key;
            // An unchecked checkbox posts nothing, so a boolean's value is whether its field is
            // present, giving "True" or "False". Other types take the posted text, which is an
            // empty string when the field is missing and comma-joined when it is posted more than
            // once.
            settings[setting.Key] = string.Equals(setting.Type, "boolean", StringComparison.OrdinalIgnoreCase)
                ? form.ContainsKey(fieldName).ToString()
                : form[fieldName].ToString();
        }
        // ToDictionary throws ArgumentException if two connections share a name ignoring case; for
        // example, "Main" and "main" cannot both be declared.
        var connections = extension.Manifest.Connections.ToDictionary(
            static connection => connection.Name,
            connection => form["connection:" + connection.Name].ToString(),
            StringComparer.OrdinalIgnoreCase);

        try
        {
            await extensionSettingsService.SaveAsync(
                    extensionId,
                    revision,
                    settings,
                    connections,
                    User.Identity?.Name,
                    HttpContext.RequestAborted)
                .ConfigureAwait(false);
            TempData["ExtensionSettingsMessage"] = extension.DisplayName + " configuration was saved.";
        }
        catch (ExtensionSettingsValidationException exception)
        {
            TempData["ExtensionSettingsError"] = exception.Message;
        }
        catch (ExtensionSettingsConflictException exception)
        {
            TempData["ExtensionSettingsError"] = exception.Message;
        }
        // Redirects to the module's fragment; for example, "sales" gives "#extension-sales".
        return Redirect(Url.Action(nameof(Index)) + "#extension-" + extensionId);
    }
}

/// <summary>
/// The required init properties force every field to be set when the model is created, as Index
/// does.
/// </summary>
public sealed class ExtensionDiagnosticsViewModel
{
    public required string ActiveTab { get; init; }
    public required IReadOnlyList<AvailableExtension> AvailableExtensions { get; init; }
    public required IReadOnlyList<Database.Entities.InstalledExtension> InstalledExtensions { get; init; }
    public required string MarketplaceMessage { get; init; }
    public required ExtensionEntitlementSnapshotAccessor.State Entitlement { get; init; }
    public required IReadOnlyList<ExtensionDescriptorSnapshot> Extensions { get; init; }
    public required IReadOnlyList<ExtensionJobStateSnapshot> Jobs { get; init; }
    public required string JobStateMessage { get; init; }
    public required IReadOnlyDictionary<string, ExtensionSettingsEditorSnapshot> ExtensionSettings { get; init; }
    public required IReadOnlyDictionary<string, ExtensionRoleMappingEditorSnapshot> ExtensionRoleMappings { get; init; }
}
