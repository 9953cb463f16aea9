/*
 * Stores and reads per-role permission grants for installed extensions as a JSON object of role id
 * to permission-id array, kept on each extension's ExtensionConfiguration row. GetEditorAsync and
 * SaveRoleAsync both resolve the manifest from the catalog, load the named roles and parse the
 * stored mappings. When nothing usable is stored, the roles named in the manifest's RequiredRoles
 * are seeded with its default-granted permissions. Writes are guarded by a revision string: the
 * caller passes the revision it last read, and each successful save replaces it with a new GUID.
 */
using System.Security.Claims;
using System.Text.Json;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Database.Entities;
using NorvaVel.Reports.Extensibility;
using NorvaVel.Reports.Web.Extensions.CustomerModules;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace NorvaVel.Reports.Web.Services;

public sealed partial class ExtensionPermissionService : IExtensionPermissionService
{
    /// <summary>
    /// Used both to write and to read role mappings; output is compact single-line JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false
    };

    private readonly WebReportsDatabaseContext dbContext;
    private readonly ExtensionCatalog catalog;
    private readonly Microsoft.Extensions.Logging.ILogger<ExtensionPermissionService> logger;

    public ExtensionPermissionService(
        WebReportsDatabaseContext dbContext,
        ExtensionCatalog catalog,
        Microsoft.Extensions.Logging.ILogger<ExtensionPermissionService> logger)
    {
        this.dbContext = dbContext;
        this.catalog = catalog;
        this.logger = logger;
    }

    /// <summary>
    /// True only when permissionId is in the set GetGrantedPermissionsAsync returns for this module
    /// and user, compared with that set's own comparer.
    /// </summary>
    public async Task<bool> HasPermissionAsync(
        string moduleId,
        string permissionId,
        ClaimsPrincipal? user,
        CancellationToken cancellationToken = default)
        => (await GetGrantedPermissionsAsync(moduleId, user, cancellationToken).ConfigureAwait(false))
            .Contains(permissionId);

    public async Task<ExtensionRoleMappingEditorSnapshot> GetEditorAsync(
        string moduleId,
        CancellationToken cancellationToken = default)
    {
        WebReportsExtensionManifest manifest = GetManifest(moduleId);
        // Read untracked because this path never writes; a missing row yields an empty revision,
        // which is what SaveRoleAsync expects for a first save.
        ExtensionConfiguration? configuration = await dbContext.ExtensionConfigurations
            .AsNoTracking()
            .SingleOrDefaultAsync(item => item.ExtensionId == moduleId, cancellationToken)
            .ConfigureAwait(false);
        ExtensionRoleOption[] roles = await GetRolesAsync(cancellationToken).ConfigureAwait(false);
        var mappings = ParseMappings(configuration?.RoleMappingsJson, moduleId, out string? loadError);
        // False when the stored JSON is missing, blank, an empty object or unparseable; the editor
        // then shows seeded required-role defaults instead of an empty grid.
        bool persisted = mappings.Count > 0;
        if (!persisted)
            SeedRequiredRoleDefaults(manifest, roles, mappings);

        return new ExtensionRoleMappingEditorSnapshot(
            persisted,
            configuration?.Revision ?? string.Empty,
            roles,
            mappings.ToDictionary(
                static item => item.Key,
                static item => (IReadOnlySet<string>)item.Value,
                StringComparer.OrdinalIgnoreCase),
            loadError);
    }

    public async Task SaveRoleAsync(
        string moduleId,
        string roleId,
        IEnumerable<string> selectedPermissions,
        string? expectedRevision,
        string? updatedBy,
        CancellationToken cancellationToken = default)
    {
        WebReportsExtensionManifest manifest = GetManifest(moduleId);
        ExtensionRoleOption[] roles = await GetRolesAsync(cancellationToken).ConfigureAwait(false);
        ExtensionRoleOption role = roles.FirstOrDefault(role => string.Equals(role.Id, roleId, StringComparison.Ordinal))
            ?? throw new ExtensionSettingsValidationException(["Select an available WebReports role."]);
        // Administrator roles cannot receive a stored mapping.
        if (role.IsAdministrator)
            throw new ExtensionSettingsValidationException(["The Admin role always has full extension access."]);

        HashSet<string> declared = manifest.Permissions.Select(static permission => permission.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Blank entries are dropped and case-only duplicates collapse to the first, so ["Read",
        // "read", ""] becomes ["Read"]; an empty selection still saves, mapping the role to no
        // permissions.
        string[] selected = selectedPermissions.Where(static permission => !string.IsNullOrWhiteSpace(permission))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        string[] unknown = selected.Where(permission => !declared.Contains(permission)).ToArray();
        if (unknown.Length > 0)
            throw new ExtensionSettingsValidationException([$"Unknown extension permissions: {string.Join(", ", unknown)}."]);

        // Tracked, so edits to an existing row are written by SaveChangesAsync below.
        ExtensionConfiguration? configuration = await dbContext.ExtensionConfigurations
            .SingleOrDefaultAsync(item => item.ExtensionId == moduleId, cancellationToken)
            .ConfigureAwait(false);
        // A null or whitespace revision becomes empty, meaning no row is expected; otherwise it
        // must equal the stored revision exactly. Example: no row and expected "r1" conflicts; a
        // row at "r1" with expected " r1 " passes after trimming.
        string? expected = expectedRevision?.Trim() ?? string.Empty;
        if ((configuration is null && expected.Length > 0) ||
            (configuration is not null && !string.Equals(configuration.Revision, expected, StringComparison.Ordinal)))
        {
            throw new ExtensionSettingsConflictException();
        }

        if (configuration is null)
        {
            // A first save starts from empty JSON objects; the role mapping placeholder is
            // replaced below before saving.
            configuration = new ExtensionConfiguration
            {
                ExtensionId = moduleId,
                SettingsSchemaVersion = manifest.SettingsSchemaVersion,
                SettingsJson = "{}",
                ConnectionsJson = "{}",
                RoleMappingsJson = "{}"
            };
            dbContext.ExtensionConfigurations.Add(configuration);
        }

        // Unparseable stored JSON counts as empty here, so this save overwrites it with a valid
        // mapping.
        Dictionary<string, HashSet<string>> mappings = ParseMappings(
            configuration.RoleMappingsJson,
            moduleId,
            out _);
        // Seeding before the first write keeps the required roles' defaults; without it, saving
        // one role would drop them, because a non-empty stored mapping disables seeding on later
        // reads.
        if (mappings.Count == 0)
            SeedRequiredRoleDefaults(manifest, roles, mappings);
        mappings[roleId] = selected.ToHashSet(StringComparer.OrdinalIgnoreCase);
        configuration.RoleMappingsJson = JsonSerializer.Serialize(
            mappings.ToDictionary(static item => item.Key, static item => item.Value.OrderBy(static value => value).ToArray()),
            JsonOptions);
        configuration.UpdatedAtUtc = DateTime.UtcNow;
        configuration.UpdatedBy = string.IsNullOrWhiteSpace(updatedBy) ? null : updatedBy.Trim();
        // Any other editor still holding the old revision now gets
        // ExtensionSettingsConflictException on save.
        configuration.Revision = Guid.NewGuid().ToString("D");
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Both callers run this before any database work, so an unknown module or one without a
    /// manifest fails early with KeyNotFoundException.
    /// </summary>
    private WebReportsExtensionManifest GetManifest(string moduleId)
    {
        if (!catalog.TryGet(moduleId, out ExtensionDescriptorSnapshot? snapshot) || snapshot?.Manifest is null)
            throw new KeyNotFoundException($"Extension '{moduleId}' is not installed.");
        return snapshot.Manifest;
    }

    /// <summary>
    /// Unnamed roles are skipped; a role is marked administrator only when its name equals "Admin"
    /// as evaluated by the query.
    /// </summary>
    private async Task<ExtensionRoleOption[]> GetRolesAsync(CancellationToken cancellationToken)
        => await dbContext.Roles
            .AsNoTracking()
            .Where(role => role.Name != null)
            .OrderBy(static role => role.Name)
            .Select(role => new ExtensionRoleOption(role.Id, role.Name!, role.Name == "Admin"))
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);

    private static void SeedRequiredRoleDefaults(
        WebReportsExtensionManifest manifest,
        IReadOnlyList<ExtensionRoleOption> roles,
        IDictionary<string, HashSet<string>> mappings)
    {
        // Each required role, matched by name ignoring case, gets its own copy of the
        // default-granted ids, overwriting any entry it had. Example: RequiredRoles ["Viewer"] and
        // one default permission "view" map the Viewer role's id to {"view"}.
        HashSet<string> defaults = manifest.Permissions
            .Where(static permission => permission.GrantedToRequiredRolesByDefault)
            .Select(static permission => permission.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (ExtensionRoleOption role in roles.Where(role =>
            manifest.RequiredRoles.Contains(role.Name, StringComparer.OrdinalIgnoreCase)))
        {
            mappings[role.Id] = new HashSet<string>(defaults, StringComparer.OrdinalIgnoreCase);
        }
    }

    private Dictionary<string, HashSet<string>> ParseMappings(string? json, string moduleId, out string? loadError)
    {
        // Blank input and a JSON null literal both yield an empty map with no load error.
        loadError = null;
        if (string.IsNullOrWhiteSpace(json))
            return new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        try
        {
            Dictionary<string, string[]> raw = JsonSerializer.Deserialize<Dictionary<string, string[]>>(json, JsonOptions)
                ?? new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            // Rebuilt so role ids and permission ids compare case-insensitively, which the
            // deserialized dictionary and arrays do not.
            return raw.ToDictionary(
                static item => item.Key,
                static item => item.Value.ToHashSet(StringComparer.OrdinalIgnoreCase),
                StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException exception)
        {
            // Malformed JSON is logged and reported through loadError, and the empty result makes
            // callers fall back to seeded defaults.
            logger.LogError(exception, "Stored extension role mappings are invalid. Module={ModuleId}.", moduleId);
            loadError = "The saved role mappings are invalid. Legacy role defaults are shown until mappings are saved again.";
            return new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
