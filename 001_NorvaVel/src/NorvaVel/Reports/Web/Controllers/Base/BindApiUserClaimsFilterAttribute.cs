using System.Security.Claims;
using System.Text.Json;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Web.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace NorvaVel.Reports.Web.Controllers.Base
{
    /// <summary>
    /// Makes the API user of an Okta sign-in (api/ServiceOktaAccount/Login) the request's user.
    /// The "UserToken" header carries the token Login returned: a ClaimToken encrypted under a
    /// pass made from the bearer token, as Login makes it. The action then sees that user's id,
    /// name and roles. A request without the header keeps its principal (default sign-in cookie);
    /// an unreadable or expired token is refused.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public sealed class BindApiUserClaimsFilterAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            var request = context.HttpContext.Request;
            string userToken = request.Headers["UserToken"];
            if (string.IsNullOrEmpty(userToken))
                return;

            var pass = request.Headers.Authorization.ToString().Replace("Bearer ", "");
            ClaimToken claimToken = null;
            if (pass.Length >= 10)
            {
                var services = context.HttpContext.RequestServices;
                var config = services.GetRequiredService<IConfiguration>();
                var opass = $"{pass.Substring(0, 10)}|{config.GetValue<string>("WRXValue")}|{pass.Substring(pass.Length - 10, 10)}";
                var json = services.GetRequiredService<IEncryptionService>().Decrypt(userToken, opass);
                try { claimToken = JsonSerializer.Deserialize<ClaimToken>(json); } catch (JsonException) { }
            }
            if (claimToken?.UserId == null || claimToken.EndDate < DateTime.Now)
            {
                context.Result = new UnauthorizedResult();
                return;
            }

            var claims = new List<Claim> { new(ClaimTypes.NameIdentifier, claimToken.UserId), new(ClaimTypes.Name, claimToken.UserName ?? "") };
            claims.AddRange((claimToken.Roles ?? []).Select(role => new Claim(ClaimTypes.Role, role)));
            context.HttpContext.User = new ClaimsPrincipal(new ClaimsIdentity(claims, "UserToken"));
        }
    }
}
