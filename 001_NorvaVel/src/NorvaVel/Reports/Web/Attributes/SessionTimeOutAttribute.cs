using System;
using System.Linq;
using System.Security.Cryptography;
using NorvaVel.Reports.Core.Models.Options;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace NorvaVel.Reports.Web.Attributes
{
    /// <summary>
    /// Signs the user out (through Home/Logout) after ReportsConfigurationOptions.SessionTimeOut
    /// minutes without a request; zero or less turns the timeout off. Each request renews a protected
    /// cookie that expires after that time; a request from a signed-out user clears it, so a new
    /// sign-in starts without one. A user who carries the NorvaVel.ForcePasswordChange claim is held
    /// on Management/Profile until the password is changed there.
    /// </summary>
    public sealed class SessionTimeOutAttribute : ActionFilterAttribute
    {
        public const string CookieName = "NorvaVel.LastActivity";

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            var httpContext = context.HttpContext;
            if (httpContext.User?.Identity?.IsAuthenticated != true)
            {
                if (httpContext.Request.Cookies.ContainsKey(CookieName))
                    httpContext.Response.Cookies.Delete(CookieName);
                return;
            }
            if (context.ActionDescriptor.EndpointMetadata.OfType<IAllowAnonymous>().Any())
                return;

            var timeOut = httpContext.RequestServices.GetRequiredService<IOptionsSnapshot<ReportsConfigurationOptions>>().Value.SessionTimeOut;
            if (timeOut > 0)
            {
                var protector = httpContext.RequestServices.GetRequiredService<IDataProtectionProvider>().CreateProtector(CookieName).ToTimeLimitedDataProtector();
                var lastActivity = httpContext.Request.Cookies[CookieName];
                try
                {
                    if (lastActivity != null)
                        protector.Unprotect(lastActivity);
                }
                catch (CryptographicException)
                {
                    // Expired (idle for longer than the timeout) or not readable.
                    httpContext.Response.Cookies.Delete(CookieName);
                    context.Result = new RedirectToActionResult("Logout", "Home", null);
                    return;
                }
                httpContext.Response.Cookies.Append(CookieName, protector.Protect(CookieName, TimeSpan.FromMinutes(timeOut)),
                    new CookieOptions { HttpOnly = true, Secure = httpContext.Request.IsHttps, SameSite = SameSiteMode.Lax });
            }

            if (httpContext.User.HasClaim(NorvaVel.Reports.Services.WebReportsKeys.Claims.FORCE_PASSWORD_CHANGE, bool.TrueString)
                && context.ActionDescriptor is not ControllerActionDescriptor { ControllerName: "Management", ActionName: "Profile" or "ProfilePasswordReset" })
                context.Result = new RedirectToActionResult("Profile", "Management", null);
        }
    }
}
