using System.Security.Claims;
using NorvaVel.Reports.Web.Extensions.CustomerModules;
using Microsoft.EntityFrameworkCore;

namespace NorvaVel.Reports.Web.Services;

public sealed record ExtensionRoleOption(string Id, string Name, bool IsAdministrator);

public sealed record ExtensionRoleMappingEditorSnapshot(
    bool IsPersisted,
    string Revision,
    IReadOnlyList<ExtensionRoleOption> Roles,
    IReadOnlyDictionary<string, IReadOnlySet<string>> RolePermissions,
    string? LoadError);

public sealed partial class ExtensionPermissionService
{
    /// <summary>
    /// The declared permissions the user holds: all of them for Admin when the module allows
    /// administrators, else the union over the user's roles of the stored mappings, or of the
    /// required-role defaults when nothing is stored. Empty for anonymous users and for modules
    /// that are unknown or have no manifest.
    /// </summary>
    public async Task<IReadOnlySet<string>> GetGrantedPermissionsAsync(
        string moduleId,
        ClaimsPrincipal? user,
        CancellationToken cancellationToken = default)
    {
        HashSet<string> granted = new(StringComparer.OrdinalIgnoreCase);
        if (user?.Identity?.IsAuthenticated != true
            || !catalog.TryGet(moduleId, out ExtensionDescriptorSnapshot? snapshot)
            || snapshot?.Manifest is null)
            return granted;

        var manifest = snapshot.Manifest;
        HashSet<string> declared = manifest.Permissions.Select(static permission => permission.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (manifest.AllowAdministrators && user.IsInRole("Admin"))
            return declared;

        string? json = await dbContext.ExtensionConfigurations
            .AsNoTracking()
            .Where(item => item.ExtensionId == moduleId)
            .Select(item => item.RoleMappingsJson)
            .SingleOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
        ExtensionRoleOption[] roles = await GetRolesAsync(cancellationToken).ConfigureAwait(false);
        var mappings = ParseMappings(json, moduleId, out _);
        if (mappings.Count == 0)
            SeedRequiredRoleDefaults(manifest, roles, mappings);

        foreach (ExtensionRoleOption role in roles.Where(role => user.IsInRole(role.Name)))
        {
            if (mappings.TryGetValue(role.Id, out HashSet<string>? permissions))
                granted.UnionWith(permissions.Where(declared.Contains));
        }
        return granted;
    }
}
