using System.Security.Claims;

namespace NorvaVel.Reports.Extensibility;

/// <summary>
/// The module permissions a user holds through the administrator's role mappings.
/// </summary>
public interface IExtensionPermissionService
{
    Task<bool> HasPermissionAsync(
        string moduleId,
        string permissionId,
        ClaimsPrincipal? user,
        CancellationToken cancellationToken = default);

    Task<IReadOnlySet<string>> GetGrantedPermissionsAsync(
        string moduleId,
        ClaimsPrincipal? user,
        CancellationToken cancellationToken = default);
}
