/*
 * Checks SessionTimeOutAttribute, read from ReportsController's attributes, by calling its
 * OnActionExecuting directly on a hand-built context. Each call to Run builds fresh services with
 * a SessionTimeOut of 60 and the shared data protection provider. It also builds a user with only
 * a NameIdentifier and an optional extra claim, and an optional cookie. A null Result means the
 * action goes ahead, and a RedirectToActionResult means the filter stopped it.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using NorvaVel.Reports.Core.Models.Options;
using NorvaVel.Reports.Web.Attributes;
using NorvaVel.Reports.Web.Controllers;
using Xunit;

namespace NorvaVel.Reports.Tests;

public class FilterTests
{
    /// <summary>
    /// Shared by Run and the test, so cookies that the test protects can be read inside the filter.
    /// Its keys exist only in memory.
    /// </summary>
    private static readonly IDataProtectionProvider protection = new EphemeralDataProtectionProvider();

    // A signed-in request for Reports/Index (or the given action) through the filter; its answer is context.Result.
    private static ActionExecutingContext Run(ActionFilterAttribute filter, string cookie = null,
        Claim extraClaim = null, string controller = "Reports", string action = "Index")
    {
        var services = new ServiceCollection().AddOptions()
            .Configure<ReportsConfigurationOptions>(o => o.SessionTimeOut = 60)
            .AddSingleton(protection)
            .BuildServiceProvider().CreateScope().ServiceProvider;
        var claims = new List<Claim> { new(ClaimTypes.NameIdentifier, "u1") };
        if (extraClaim != null) claims.Add(extraClaim);
        // A non-empty authentication type makes the identity count as signed in.
        var http = new DefaultHttpContext { RequestServices = services, User = new ClaimsPrincipal(new ClaimsIdentity(claims, "Test")) };
        if (cookie != null) http.Request.Headers.Cookie = $"{SessionTimeOutAttribute.CookieName}={cookie}";
        var descriptor = new ControllerActionDescriptor { ControllerName = controller, ActionName = action, EndpointMetadata = [] };
        var context = new ActionExecutingContext(new ActionContext(http, new RouteData(), descriptor), new List<IFilterMetadata>(), new Dictionary<string, object>(), null);
        filter.OnActionExecuting(context);
        return context;
    }

    /// <summary>
    /// Single fails if the controller carries no filter of the type or several of them.
    /// </summary>
    private static T FilterOnReportsPage<T>() => typeof(ReportsController).GetCustomAttributes(typeof(T), true).Cast<T>().Single();

    [Fact]
    public void SessionTimeOutSignsOutAfterTheIdleMinutesAndHoldsAForcedPasswordChangeOnTheProfile()
    {
        var filter = FilterOnReportsPage<SessionTimeOutAttribute>();
        // Uses the cookie name as purpose and gives each payload an expiry. The valid and idle
        // cases send cookies made this way.
        var protector = protection.CreateProtector(SessionTimeOutAttribute.CookieName).ToTimeLimitedDataProtector();

        var first = Run(filter);
        Assert.Null(first.Result);
        Assert.Contains(SessionTimeOutAttribute.CookieName, first.HttpContext.Response.Headers.SetCookie.ToString());
        Assert.Null(Run(filter, cookie: protector.Protect("x", TimeSpan.FromMinutes(60))).Result);
        // A cookie that expired a minute ago counts as idle, and the user is sent to Home/Logout.
        var idle = Assert.IsType<RedirectToActionResult>(Run(filter, cookie: protector.Protect("x", DateTimeOffset.UtcNow.AddMinutes(-1))).Result);
        Assert.Equal(("Home", "Logout"), (idle.ControllerName, idle.ActionName));

        var forced = new Claim("NorvaVel.ForcePasswordChange", bool.TrueString);
        var held = Assert.IsType<RedirectToActionResult>(Run(filter, extraClaim: forced).Result);
        Assert.Equal(("Management", "Profile"), (held.ControllerName, held.ActionName));
        // The Profile action itself passes, so a held user is not redirected in a loop.
        Assert.Null(Run(filter, extraClaim: forced, controller: "Management", action: "Profile").Result);
    }
}
