using System.Collections.Concurrent;
using System.Linq;
using System.Security.Claims;

namespace NorvaVel.Reports.Web.Services
{
    internal static class UserPresenceIdentity
    {
        // OIDC principals can contain stale nameidentifier claims at different claim
        // positions, so always use the final non-empty value from the active principal.
        public static string GetUserId(ClaimsPrincipal user)
        {
            if (user == null)
                return null;

            // Takes the last non-blank value; returns null when the principal has no usable name
            // identifier claim.
            return user.FindAll(ClaimTypes.NameIdentifier)
                .Select(claim => claim.Value)
                .LastOrDefault(value => !string.IsNullOrWhiteSpace(value));
        }
    }
}
