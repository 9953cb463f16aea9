/*
 * Builds, for each role view model, the list of extensions that role can reach and the permissions
 * it holds in each. PopulateAsync walks every catalog extension that has a manifest and fetches
 * saved or seeded role mappings from ExtensionPermissionService only when the manifest declares
 * permissions. It asks DescribeRole about each role, collects non-null results per role id, and
 * finally assigns them to each RoleViewModel's ExtensionAccess.
 */
using System.Linq;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Extensibility;
using NorvaVel.Reports.Web.Extensions.CustomerModules;

namespace NorvaVel.Reports.Web.Services;

/// <summary>Describes the extension access and permissions of WebReports roles.</summary>
public sealed class ExtensionRoleAccessService
{
    private readonly ExtensionCatalog catalog;
    private readonly ExtensionPermissionService permissions;

    public ExtensionRoleAccessService(ExtensionCatalog catalog, ExtensionPermissionService permissions)
    {
        this.catalog = catalog;
        this.permissions = permissions;
    }

    public async Task PopulateAsync(
        IReadOnlyList<RoleViewModel> roles,
        CancellationToken cancellationToken = default)
    {
        // Every role starts with an empty list, so a role with no access still ends with an empty
        // array.
        Dictionary<string, List<RoleExtensionAccess>> accessByRole = roles.ToDictionary(
            static role => role.Id,
            static _ => new List<RoleExtensionAccess>());

        foreach (ExtensionDescriptorSnapshot extension in catalog.GetAll().Where(static extension => extension.Manifest is not null))
        {
            // One GetEditorAsync call, with its database reads, per extension that declares
            // permissions; the others pass a null editor.
            var editor = extension.Manifest!.Permissions.Count > 0
                ? await permissions.GetEditorAsync(extension.Id, cancellationToken)
                : null;
            foreach (RoleViewModel role in roles)
            {
                RoleExtensionAccess? access = DescribeRole(role, extension, editor);
                if (access is not null)
                    accessByRole[role.Id].Add(access);
            }
        }

        foreach (RoleViewModel role in roles)
            role.ExtensionAccess = accessByRole[role.Id].ToArray();
    }

    /// <summary>
    /// Returns null when the role has no access to the extension.
    /// </summary>
    public static RoleExtensionAccess? DescribeRole(
        RoleViewModel role,
        ExtensionDescriptorSnapshot extension,
        ExtensionRoleMappingEditorSnapshot? editor)
    {
        WebReportsExtensionManifest? manifest = extension.Manifest;
        if (manifest is null)
            return null;

        // Administrator access needs both the manifest flag and the exact, case-sensitive name
        // "Admin".
        bool administrator = manifest.AllowAdministrators && role.Name == "Admin";
        IReadOnlySet<string>? granted = null;
        string sourceName;
        if (manifest.Permissions.Count > 0)
        {
            // A non-admin role counts only if the editor has an entry for its id, which includes
            // roles seeded from RequiredRoles when nothing is saved; those show "Default role
            // permissions" rather than "Assigned permissions".
            bool persisted = editor is not null && editor.RolePermissions.TryGetValue(role.Id, out granted);
            if (!administrator && !persisted)
                return null;
            sourceName = administrator
                ? "Automatic administrator access"
                : editor!.IsPersisted ? "Assigned permissions" : "Default role permissions";
        }
        else
        {
            // Without declared permissions, access comes from RequiredRoles by exact name or, only
            // when RequiredRoles is empty, from a navigation item that needs no permission and
            // lists the role.
            bool required = manifest.RequiredRoles.Contains(role.Name, StringComparer.Ordinal);
            bool navigationOnly = manifest.RequiredRoles.Count == 0
                && manifest.Navigation.Any(item => string.IsNullOrWhiteSpace(item.RequiredPermission)
                    && item.RequiredRoles.Contains(role.Name, StringComparer.Ordinal));
            if (!administrator && !required && !navigationOnly)
                return null;
            sourceName = administrator
                ? "Automatic administrator access"
                : required ? "Required role access" : "Navigation role access";
        }

        return new RoleExtensionAccess
        {
            ExtensionId = extension.Id,
            Name = extension.DisplayName,
            Status = extension.Status.ToString(),
            AccessSource = sourceName,
            LoadError = editor?.LoadError,
            HasDeclaredPermissions = manifest.Permissions.Count > 0,
            Permissions = manifest.Permissions
                .Where(permission => !string.IsNullOrWhiteSpace(permission.Id)
                    && (administrator || granted?.Contains(permission.Id) == true))
                .OrderBy(static permission => permission.Group)
                .ThenBy(static permission => permission.Order)
                .ThenBy(static permission => permission.DisplayName)
                .Select(static permission => new RoleExtensionPermission
                {
                    Id = permission.Id,
                    Name = string.IsNullOrWhiteSpace(permission.DisplayName) ? permission.Id : permission.DisplayName
                })
                .ToArray()
        };
    }
}
