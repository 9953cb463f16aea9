/*
 * View model for a role, with user and assignment counts, a list of built-in functionality, and
 * per-extension access entries that each carry their own permissions.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace NorvaVel.Reports.Core.Models
{
    public class RoleViewModel
    {
        public string Id { get; set; }
        public string Value { get; set; }
        public string Name { get; set; }
        public int UserCount { get; set; }
        public int AssignmentCount { get; set; }
        /// <summary>
        /// Both arrays start empty rather than null, so the Length checks below work on a new
        /// object.
        /// </summary>
        public string[] Functionality { get; set; } = Array.Empty<string>();
        public RoleExtensionAccess[] ExtensionAccess { get; set; } = Array.Empty<RoleExtensionAccess>();

        public bool HasFunctionality => Functionality.Length > 0;
        public bool IsCustomRole { get; set; }
        /// <summary>
        /// Functionality takes priority over the custom flag: any functionality gives "Built-in
        /// features" even when IsCustomRole is true. Otherwise the result is "Custom role" or "No
        /// built-in features".
        /// </summary>
        public string RoleType => HasFunctionality ? "Built-in features" : IsCustomRole ? "Custom role" : "No built-in features";
        public bool HasExtensionAccess => ExtensionAccess.Length > 0;

    }

    public class RoleExtensionAccess
    {
        public string ExtensionId { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
        public string AccessSource { get; set; }
        public string LoadError { get; set; }
        public bool HasDeclaredPermissions { get; set; }
        public RoleExtensionPermission[] Permissions { get; set; } = Array.Empty<RoleExtensionPermission>();
    }

    public class RoleExtensionPermission
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
