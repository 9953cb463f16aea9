/*
 * Fills role view models with a description of their built-in functionality and a flag marking
 * custom roles. A role is standard if it is in WebReportsKeys.Roles.Default or is API_KEY, matched
 * case-insensitively. A blank or whitespace name is never custom.
 */
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Services;

namespace NorvaVel.Reports.Web.Services;

public static class RoleFunctionalityService {
    private static readonly HashSet<string> StandardRoles = new(
        WebReportsKeys.Roles.Default,
        StringComparer.OrdinalIgnoreCase) {
        "API_KEY"
    };

    /// <summary>
    /// Unlike StandardRoles, these lookups are case-sensitive, so a name with different casing gets
    /// no description.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> BuiltIn = new Dictionary<string, string>(StringComparer.Ordinal) {
        ["Admin"] = "Administer WebReports, including users, roles, settings, reports, and connection profiles.",
        ["RoleAdmin"] = "Download and delete completed reports for a role; queue reports for a role when also assigned Queue.",
        ["Beltalor Analysis"] = "Use Beltalor chat to analyze reports and dashboards when Beltalor is configured.",
        ["Publisher"] = "Publish reports from VDM through the publishing API.",
        ["Scheduler"] = "Create and manage report schedules for accessible reports.",
        ["Queue"] = "Queue accessible reports; queue for a role when also assigned RoleAdmin.",
        ["API"] = "Use the WebReports service API to access reports and data."
    };

    /// <summary>
    /// Each role's Functionality and IsCustomRole are overwritten on every call.
    /// </summary>
    public static void Populate(IReadOnlyList<RoleViewModel> roles) {
        foreach (var role in roles) {
            role.Functionality = GetBuiltInFunctionality(role.Name);
            role.IsCustomRole = !string.IsNullOrWhiteSpace(role.Name)
                && !StandardRoles.Contains(role.Name);
        }
    }

    /// <summary>
    /// A known name gives a one-element array, for example "Queue" gives its single description. A
    /// null or unknown name gives an empty array.
    /// </summary>
    public static string[] GetBuiltInFunctionality(string? roleName) =>
        roleName is not null && BuiltIn.TryGetValue(roleName, out var description)
            ? [description]
            : Array.Empty<string>();
}
