/*
 * Answers authentication and role questions about the current request's user through
 * IHttpContextAccessor. Every check first requires an authenticated identity, and a missing
 * context, user or identity gives false or null rather than throwing.
 */
using System.Security.Claims;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;

namespace NorvaVel.Reports.Web.Extensions;

public static class IdentityExtensions
{
    public static bool IsAuthenticated(this IHttpContextAccessor httpContext)
    {
        return httpContext.HttpContext?.User?.Identity?.IsAuthenticated ?? false;
    }
    
    public static bool IsAdmin(this IHttpContextAccessor httpContext)
    {
        return httpContext.IsAuthenticated() && (httpContext.HttpContext!.User?.IsInRole("Admin") ?? false);
    }

    public static bool IsRoleAdmin(this IHttpContextAccessor httpContext)
    {
        return httpContext.IsAuthenticated() && (httpContext.HttpContext!.User?.IsInRole("RoleAdmin") ?? false);
    }

    public static bool IsInRole(this IHttpContextAccessor httpContext, string role)
    {
        // A null or empty role name returns false before the user is consulted, so it never
        // matches any role.
        return !string.IsNullOrEmpty(role) && 
               httpContext.IsAuthenticated() && 
               (httpContext.HttpContext!.User?.IsInRole(role) ?? false);
    }
    
    public static string? CurrentUser(this IHttpContextAccessor httpContext)
    {
        if (!httpContext.IsAuthenticated())
        {
            return null;
        }

        // Returns the Name claim value, or null when the user has no such claim.
        return httpContext.HttpContext!.User?.FindFirstValue(ClaimTypes.Name) ?? null;
    }
}
