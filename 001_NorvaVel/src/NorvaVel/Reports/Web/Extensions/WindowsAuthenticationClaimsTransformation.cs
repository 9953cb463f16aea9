/*
 * A claims transformation for Windows authentication. It maps the Windows account to a local
 * Identity user with the same user name and replaces the request's user with a GenericPrincipal
 * that carries the stored roles plus name, id, security stamp, authentication method and email
 * claims. That principal is also written to HttpContext.User, so a later call in the same request
 * sees a GenericPrincipal and returns it unchanged. When no local user exists, the request user is
 * cleared and an empty principal is returned. The Identity calls are blocked on synchronously.
 */
namespace NorvaVel.Reports.Web.Extensions;

using NorvaVel.Reports.Core.Interfaces;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;

public class WindowsAuthenticationClaimsTransformation : IClaimsTransformation
{
    /// <summary>
    /// Gives access to the current request's user, which is both read and replaced below.
    /// </summary>
    private readonly IHttpContextAccessor httpContext;
    private readonly SignInManager<IdentityUser> signInManager;
    private readonly IWindowsAuthenticationService windowsAuthenticationService;
    private readonly ILogger<WindowsAuthenticationClaimsTransformation> logger;

    public WindowsAuthenticationClaimsTransformation(IHttpContextAccessor httpContext, IWindowsAuthenticationService windowsAuthenticationService, SignInManager<IdentityUser> signInManager, ILogger<WindowsAuthenticationClaimsTransformation> logger)
    {
        this.httpContext = httpContext;
        this.signInManager = signInManager;
        this.windowsAuthenticationService = windowsAuthenticationService;
        this.logger = logger;
    }

    /// <summary>
    /// Works from HttpContext.User rather than reading the principal argument.
    /// </summary>
    public Task<ClaimsPrincipal> TransformAsync(ClaimsPrincipal principal)
    {
        // Returns the principal already built earlier in this request, so roles and claims are not
        // added a second time.
        if (httpContext?.HttpContext?.User is GenericPrincipal rebuiltPrincipal)
        {
            return Task.FromResult<ClaimsPrincipal>(rebuiltPrincipal);
        }

        // The direct cast throws InvalidCastException when the identity is not a WindowsIdentity.
        WindowsIdentity windowsIdentity = (WindowsIdentity)httpContext?.HttpContext?.User?.Identity;
        // A missing or unauthenticated identity throws ArgumentNullException with parameter name
        // "User Name".
        if (windowsIdentity == null || !windowsIdentity.IsAuthenticated) { throw new ArgumentNullException("User Name", "Missing User Name"); }

        // The Windows account name must equal a stored user name exactly as Identity looks it up.
        var user = signInManager.UserManager.FindByNameAsync(windowsIdentity.Name).GetAwaiter().GetResult();

        if (user == null)
        {
            // Clearing the user and returning a principal with no identities leaves the request
            // unauthenticated.
            httpContext.HttpContext.User = null;
            principal = new ClaimsPrincipal();
            return Task.FromResult(principal);

        }

        string authType = windowsIdentity.AuthenticationType;
        string username = windowsIdentity.Name;
        IList<string> userRoles = signInManager.UserManager.GetRolesAsync(user).GetAwaiter().GetResult();

        // The identity keeps the Windows authentication type, and the stored roles are passed in
        // as the principal's roles.
        GenericPrincipal genericPrincipal = new GenericPrincipal(new GenericIdentity(username, authType), userRoles.ToArray());

        foreach (var roleClaim in userRoles)
        {
            ((ClaimsIdentity)genericPrincipal.Identity).AddClaim(new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/role", roleClaim));
        }

        ((ClaimsIdentity)genericPrincipal.Identity).AddClaim(new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", user.UserName));
        ((ClaimsIdentity)genericPrincipal.Identity).AddClaim(new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier", user.Id));
        ((ClaimsIdentity)genericPrincipal.Identity).AddClaim(new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/sid", user.SecurityStamp));
        ((ClaimsIdentity)genericPrincipal.Identity).AddClaim(new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/authenticationmethod", authType));
        ((ClaimsIdentity)genericPrincipal.Identity).AddClaim(new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress", user.Email ?? string.Empty));

        genericPrincipal.Identities.First().AddClaim(new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", user.UserName));
        genericPrincipal.Identities.First().AddClaim(new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier", user.Id));
        genericPrincipal.Identities.First().AddClaim(new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/sid", user.SecurityStamp));
        genericPrincipal.Identities.First().AddClaim(new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/authenticationmethod", authType));
        genericPrincipal.Identities.First().AddClaim(new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress", user.Email ?? string.Empty));

        // Storing the rebuilt principal lets the GenericPrincipal check at the top short-circuit
        // any later call in this request.
        httpContext.HttpContext.User = genericPrincipal;

        return Task.FromResult((ClaimsPrincipal)genericPrincipal);
    }
}
