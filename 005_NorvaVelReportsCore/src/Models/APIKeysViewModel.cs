/*
 * Policy helpers that decide which API key types and permission masks are accepted when a key is
 * created or updated, and whether a stored key may reach a given API surface, plus the view model
 * that carries a key to and from the UI. Creation paths (NormalizeNewType, NormalizeNewUserId,
 * NormalizeNewMask) throw ArgumentException on bad input, while update paths compare the stored
 * value with the requested one. A null type or null mask marks a legacy key, which every Allows
 * check treats as permitted. The view model turns the same nullable values into display summaries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace NorvaVel.Reports.Core.Models
{
    public static class ApiKeyTypePolicy
    {
        // Creation requires an explicit integration surface.
        public static ApiKeyType NormalizeNewType(ApiKeyType? requestedType)
        {
            // Both a missing type and any value other than the two accepted members are rejected,
            // so a new key is never left untyped.
            if (!requestedType.HasValue || !IsValid(requestedType.Value))
            {
                throw new ArgumentException("New API Keys must specify Report Designer or Management API access");
            }

            return requestedType.Value;
        }

        public static ApiKeyType? ValidateUpdate(ApiKeyType? existingType, ApiKeyType? requestedType)
        {
            if (requestedType.HasValue && !IsValid(requestedType.Value))
            {
                throw new ArgumentException("API Key contains an invalid type");
            }

            // A null existing type lets any valid type, or null, be set. Once a type is stored,
            // the request must repeat it exactly, and a null request also counts as a change and
            // throws.
            if (existingType.HasValue && existingType != requestedType)
            {
                throw new ArgumentException("An API Key type cannot be changed after it is assigned");
            }

            return requestedType;
        }

        // Designer keys execute as an assigned Publisher user.
        public static string NormalizeNewUserId(ApiKeyType keyType, string userId)
        {
            if (keyType == ApiKeyType.ReportDesigner && string.IsNullOrWhiteSpace(userId))
            {
                throw new ArgumentException("Report Designer API Keys require an assigned Publisher user");
            }

            // For a Management key the user is always dropped, even when one was passed. A Report
            // Designer key keeps its required non-blank user.
            return keyType == ApiKeyType.Management ? null : userId;
        }

        // Legacy untyped Management API keys remain compatible.
        public static bool AllowsManagementApi(ApiKeyType? keyType)
        {
            // A null type stays allowed here and in AllowsReportDesignerApi, so a legacy key
            // passes both checks.
            return !keyType.HasValue || keyType.Value == ApiKeyType.Management;
        }

        // Legacy untyped keys remain designer-capable during compatibility transition.
        public static bool AllowsReportDesignerApi(ApiKeyType? keyType)
        {
            return !keyType.HasValue || keyType.Value == ApiKeyType.ReportDesigner;
        }

        private static bool IsValid(ApiKeyType keyType)
        {
            return keyType == ApiKeyType.ReportDesigner || keyType == ApiKeyType.Management;
        }
    }

    public static class ApiKeyPermissionExtensions
    {
        // Validates that the value contains only defined permission bits.
        public static bool IsValidMask(this ApiKeyPermission permission)
        {
            // Any bit above the lowest eight makes the mask invalid. For example, 0x100 is
            // rejected and 0x80 is accepted.
            return ((int)permission & ~0xFF) == 0;
        }

        // Null preserves compatibility for legacy keys; a defined mask is a strict allow-list.
        public static bool Allows(this ApiKeyPermission? permissionMask, ApiKeyPermission requiredPermission)
        {
            // Checks run in order: a valid mask, a required value other than None, a valid
            // required value, and then every required bit set. For example, a mask of 0x03 allows
            // 0x02 but not 0x06.
            if (!permissionMask.HasValue) return true;
            return permissionMask.Value.IsValidMask()
                && requiredPermission != ApiKeyPermission.None
                && requiredPermission.IsValidMask()
                && (permissionMask.Value & requiredPermission) == requiredPermission;
        }
    }

    public static class ApiKeyPermissionPolicy
    {
        // New keys without an explicit mask receive no permissions.
        public static ApiKeyPermission NormalizeNewMask(ApiKeyPermission? requestedMask)
        {
            // A missing mask becomes None, so the new key passes no Allows check until permissions
            // are granted.
            ApiKeyPermission resolvedMask = requestedMask ?? ApiKeyPermission.None;
            EnsureValid(resolvedMask);
            return resolvedMask;
        }

        // A scoped key cannot be changed back to legacy unrestricted access.
        public static ApiKeyPermission? ValidateUpdate(ApiKeyPermission? existingMask, ApiKeyPermission? requestedMask)
        {
            if (requestedMask.HasValue) EnsureValid(requestedMask.Value);
            // Going from null to a mask, or from one mask to another, is accepted, and the new
            // mask may be wider or narrower.
            if (existingMask.HasValue && !requestedMask.HasValue)
            {
                throw new ArgumentException("A scoped API Key cannot be changed back to legacy unrestricted access");
            }
            return requestedMask;
        }

        private static void EnsureValid(ApiKeyPermission permissionMask)
        {
            if (!permissionMask.IsValidMask())
            {
                throw new ArgumentException("API Key contains an invalid permission mask");
            }
        }
    }

    public class APIKeysViewModel
    {
        public int Id { get; set; }

        [Required]
        public string Name { get; set; }

        public string UserID { get; set; }

        public string UserName { get; set; }

        public string Description { get; set; }

        public string Key { get; set; }

        public string CreatedBy { get; set; }

        public string CreatedByName { get; set; }

        public DateTime CreatedOn { get; set; }

        public string UpdatedBy { get; set; }

        public DateTime? UpdatedOn { get; set; } = null;

        public string UpdatedByName { get; set; }

        public string AllowedHosts { get; set; }

        public ApiKeyPermission? PermissionMask { get; set; }

        public ApiKeyType? KeyType { get; set; }

        /// <summary>
        /// Both legacy flags are true only when ForEdit is set, so a new key is never shown as
        /// legacy.
        /// </summary>
        public bool IsLegacyKeyType => ForEdit && !KeyType.HasValue;

        public string KeyTypeSummary => !KeyType.HasValue ? "Legacy compatibility"
            : KeyType.Value == ApiKeyType.ReportDesigner ? "Report Designer" : "Management API";

        public bool IsLegacyUnrestricted => ForEdit && !PermissionMask.HasValue;

        public string PermissionSummary
        {
            get
            {
                // Labels follow a fixed order and are joined with ", ". A mask holding queue and
                // logs bits reads "Queue reports, View logs".
                if (!PermissionMask.HasValue) return "Legacy unrestricted";
                if (PermissionMask.Value == ApiKeyPermission.None) return "None";

                var items = new List<string>();
                if (PermissionMask.Value.HasFlag(ApiKeyPermission.ReportsQueue)) items.Add("Queue reports");
                if (PermissionMask.Value.HasFlag(ApiKeyPermission.ReportsPublish)) items.Add("Publish reports");
                if (PermissionMask.Value.HasFlag(ApiKeyPermission.ReportsManage)) items.Add("Manage reports");
                if (PermissionMask.Value.HasFlag(ApiKeyPermission.CompletedReportsRead)) items.Add("View completed reports");
                if (PermissionMask.Value.HasFlag(ApiKeyPermission.DefinedFieldsManage)) items.Add("Manage UDFs");
                if (PermissionMask.Value.HasFlag(ApiKeyPermission.UsersRolesManage)) items.Add("Manage users/roles");
                if (PermissionMask.Value.HasFlag(ApiKeyPermission.LogsRead)) items.Add("View logs");
                if (PermissionMask.Value.HasFlag(ApiKeyPermission.ConnectionsRead)) items.Add("View connections");
                return string.Join(", ", items);
            }
        }

        public bool ForEdit { get; set; } = false;
    }
}
