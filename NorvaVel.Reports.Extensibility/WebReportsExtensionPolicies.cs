namespace NorvaVel.Reports.Extensibility;

/// <summary>
/// Authorization policy names the host resolves for extensions: "WebReportsExtension:{moduleId}"
/// for access to a module and "WebReportsExtension:{moduleId}:{permissionId}" for one of its
/// declared permissions (usable as constants in [Authorize(Policy = ...)]). Module and permission
/// IDs never contain ':', so each name parses one way only.
/// </summary>
public static class WebReportsExtensionPolicies
{
    private const string Prefix = "WebReportsExtension:";

    public static string For(string moduleId) => Prefix + moduleId;

    public static bool TryGetModuleId(string policyName, out string moduleId)
    {
        moduleId = string.Empty;
        if (!TrySplit(policyName, out string[] parts) || parts.Length != 1)
            return false;
        moduleId = parts[0];
        return true;
    }

    public static bool TryGetPermission(string policyName, out string moduleId, out string permissionId)
    {
        moduleId = string.Empty;
        permissionId = string.Empty;
        if (!TrySplit(policyName, out string[] parts) || parts.Length != 2)
            return false;
        moduleId = parts[0];
        permissionId = parts[1];
        return true;
    }

    private static bool TrySplit(string policyName, out string[] parts)
    {
        parts = [];
        if (policyName is null || !policyName.StartsWith(Prefix, StringComparison.Ordinal))
            return false;
        parts = policyName[Prefix.Length..].Split(':');
        return parts.All(part => part.Length > 0);
    }
}
