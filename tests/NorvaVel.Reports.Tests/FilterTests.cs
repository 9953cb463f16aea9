using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models.Options;
using NorvaVel.Reports.Web.Attributes;
using NorvaVel.Reports.Web.Controllers;
using Xunit;

namespace NorvaVel.Reports.Tests;

public class FilterTests
{
    private sealed class RegistrationCache(bool isActive) : IRegistrationAuthorizationCache
    {
        public bool IsInitialized => true;
        public bool IsActive => isActive;
        public bool IsEmailDomainValid(string emailAddress) => false;
        public bool TryGetCompletedReportIdentity(out int companyId, out string uniqueId) { companyId = 0; uniqueId = null; return false; }
        public Task RefreshAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    private static readonly IDataProtectionProvider protection = new EphemeralDataProtectionProvider();

    // A signed-in request for Reports/Index (or the given action) through the filter; its answer is context.Result.
    private static ActionExecutingContext Run(ActionFilterAttribute filter, bool registered = true, string cookie = null,
        Claim extraClaim = null, string controller = "Reports", string action = "Index", bool anonymous = false)
    {
        var services = new ServiceCollection().AddOptions()
            .Configure<ReportsConfigurationOptions>(o => o.SessionTimeOut = 60)
            .AddSingleton<IRegistrationAuthorizationCache>(new RegistrationCache(registered))
            .AddSingleton(protection)
            .BuildServiceProvider().CreateScope().ServiceProvider;
        var claims = new List<Claim> { new(ClaimTypes.NameIdentifier, "u1") };
        if (extraClaim != null) claims.Add(extraClaim);
        var http = new DefaultHttpContext { RequestServices = services, User = new ClaimsPrincipal(new ClaimsIdentity(claims, "Test")) };
        if (cookie != null) http.Request.Headers.Cookie = $"{SessionTimeOutAttribute.CookieName}={cookie}";
        var descriptor = new ControllerActionDescriptor { ControllerName = controller, ActionName = action, EndpointMetadata = anonymous ? [new AllowAnonymousAttribute()] : [] };
        var context = new ActionExecutingContext(new ActionContext(http, new RouteData(), descriptor), new List<IFilterMetadata>(), new Dictionary<string, object>(), null);
        filter.OnActionExecuting(context);
        return context;
    }

    private static T FilterOnReportsPage<T>() => typeof(ReportsController).GetCustomAttributes(typeof(T), true).Cast<T>().Single();

    [Fact]
    public void IsRegisteredSendsPagesToRegistrationInvalidUntilTheRegistrationIsActive()
    {
        var filter = FilterOnReportsPage<IsRegisteredAttribute>();

        var turnedAway = Assert.IsType<RedirectToActionResult>(Run(filter, registered: false).Result);
        Assert.Equal(("Settings", "RegistrationInvalid"), (turnedAway.ControllerName, turnedAway.ActionName));
        Assert.Null(Run(filter, registered: true).Result);
        // The sign-in pages stay reachable, so an admin can sign in and register.
        Assert.Null(Run(filter, registered: false, controller: "Home", action: "Login", anonymous: true).Result);
    }

    [Fact]
    public void SessionTimeOutSignsOutAfterTheIdleMinutesAndHoldsAForcedPasswordChangeOnTheProfile()
    {
        var filter = FilterOnReportsPage<SessionTimeOutAttribute>();
        var protector = protection.CreateProtector(SessionTimeOutAttribute.CookieName).ToTimeLimitedDataProtector();

        var first = Run(filter);
        Assert.Null(first.Result);
        Assert.Contains(SessionTimeOutAttribute.CookieName, first.HttpContext.Response.Headers.SetCookie.ToString());
        Assert.Null(Run(filter, cookie: protector.Protect("x", TimeSpan.FromMinutes(60))).Result);
        var idle = Assert.IsType<RedirectToActionResult>(Run(filter, cookie: protector.Protect("x", DateTimeOffset.UtcNow.AddMinutes(-1))).Result);
        Assert.Equal(("Home", "Logout"), (idle.ControllerName, idle.ActionName));

        var forced = new Claim("NorvaVel.ForcePasswordChange", bool.TrueString);
        var held = Assert.IsType<RedirectToActionResult>(Run(filter, extraClaim: forced).Result);
        Assert.Equal(("Management", "Profile"), (held.ControllerName, held.ActionName));
        Assert.Null(Run(filter, extraClaim: forced, controller: "Management", action: "Profile").Result);
    }
}
