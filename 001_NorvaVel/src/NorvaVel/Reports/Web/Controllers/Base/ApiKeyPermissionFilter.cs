/*
 * Enforces per-action permissions for API-key callers of the Management API. Each action declares
 * its required permission with RequireApiKeyPermissionAttribute. The authorization filter looks up
 * the key named by the API_KEY claim, rejects keys whose type bars Management API use and lets
 * keys with no permission mask through. Otherwise it checks the mask against the action's declared
 * permission. Every denial goes through Deny, which logs the reason and returns it as a plain-text
 * 403.
 */
using System;
using System.Net;
using System.Linq;
using System.Security.Claims;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;

namespace NorvaVel.Reports.Web.Controllers.Base
{
    // Explicitly decorate a Management API action to require one fine-grained API key permission.
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class RequireApiKeyPermissionAttribute : Attribute
    {
        /// <summary>
        /// Placed on an action method and read back through reflection by ApiKeyPermissionFilter.
        /// </summary>
        public RequireApiKeyPermissionAttribute(ApiKeyPermission permission)
        {
            Permission = permission;
        }

        public ApiKeyPermission Permission { get; }
    }

    public sealed class ApiKeyPermissionFilter : IAuthorizationFilter
    {
        private readonly IAPIKeysService apiKeysService;
        private readonly ILogger<ApiKeyPermissionFilter> logger;

        public ApiKeyPermissionFilter(IAPIKeysService apiKeysService, ILogger<ApiKeyPermissionFilter> logger)
        {
            this.apiKeysService = apiKeysService;
            this.logger = logger;
        }

        public void OnAuthorization(AuthorizationFilterContext context)
        {
            string? keyName = context.HttpContext.User.FindFirstValue("API_KEY");
            var apiKey = apiKeysService.GetAPIKey(keyName);

            if (apiKey == null)
            {
                Deny(context, keyName, "The API key was not found.");
                return;
            }

            // Report-only keys cannot use any normal Management API endpoint.
            // Check this before legacy unassigned-mask access.
            if (!ApiKeyTypePolicy.AllowsManagementApi(apiKey.KeyType))
            {
                Deny(context, keyName, "This API key is restricted to Report Designer access.");
                return;
            }

            // Preserve legacy/system keys whose Permissions value was never assigned.
            if (!apiKey.PermissionMask.HasValue)
                return;

            // Only controller actions carry a MethodInfo. For any other descriptor the list is
            // empty, and the request is denied below.
            var action = context.ActionDescriptor as ControllerActionDescriptor;
            var requiredPermissions = action?.MethodInfo.GetCustomAttributes(typeof(RequireApiKeyPermissionAttribute), inherit: true)
                .Cast<RequireApiKeyPermissionAttribute>()
                .ToArray() ?? Array.Empty<RequireApiKeyPermissionAttribute>();

            // Once a key has a mask, an undecorated action is denied rather than allowed. Every
            // Management API action that masked keys can reach therefore needs exactly one
            // attribute.
            if (requiredPermissions.Length != 1)
            {
                Deny(context, keyName, "This Management API action does not have a valid permission assignment.");
                return;
            }

            var requiredPermission = requiredPermissions[0].Permission;
            if (!apiKey.PermissionMask.Allows(requiredPermission))
            {
                Deny(context, keyName, $"This API key lacks the \"{GetPermissionName(requiredPermission)}\" permission.");
            }
        }

        /// <summary>
        /// Setting context.Result in an authorization filter short-circuits the pipeline, so the
        /// action never runs. The same reason text is logged and sent to the client, and a null key
        /// name is logged as &lt;unknown&gt;.
        /// </summary>
        private void Deny(AuthorizationFilterContext context, string? keyName, string reason)
        {
            logger.LogWarning(
                "API key permission denied for {ApiKeyName} on {Path}: {Reason}",
                keyName ?? "<unknown>",
                context.HttpContext.Request.Path,
                reason);

            context.Result = new ContentResult
            {
                StatusCode = (int)HttpStatusCode.Forbidden,
                ContentType = "text/plain; charset=utf-8",
                Content = reason
            };
        }

        /// <summary>
        /// Turns a permission into the display name used in the denial message. Any value not
        /// listed falls back to its enum name.
        /// </summary>
        private static string GetPermissionName(ApiKeyPermission permission)
        {
            return permission switch
            {
                ApiKeyPermission.ReportsQueue => "Queue Reports",
                ApiKeyPermission.ReportsPublish => "Publish reports",
                ApiKeyPermission.ReportsManage => "Manage reports and assignments",
                ApiKeyPermission.DefinedFieldsManage => "Manage UDF's",
                ApiKeyPermission.UsersRolesManage => "Manage users and roles",
                ApiKeyPermission.LogsRead => "View Logs",
                ApiKeyPermission.CompletedReportsRead => "View Completed Reports",
                ApiKeyPermission.ConnectionsRead => "View Connections",
                _ => permission.ToString()
            };
        }
    }
}
