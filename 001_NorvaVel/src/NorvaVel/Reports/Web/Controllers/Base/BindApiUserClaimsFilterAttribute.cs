using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Text.Json;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Web.Models;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace NorvaVel.Reports.Web.Controllers.Base
{
    /// <summary>
    /// Makes the API user of an Okta sign-in (api/ServiceOktaAccount/Login) the request's user.
    /// The "UserToken" header carries the token Login returned: a ClaimToken encrypted under a
    /// pass made from the bearer token, as Login makes it. The action then sees that user's id,
    /// name and roles. The request scheme hands a request with the header to an action under this
    /// attribute to Handler, so the user is bound before authorization; a request without the header
    /// keeps its principal (default sign-in cookie); an unreadable or expired token is refused.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public sealed class BindApiUserClaimsFilterAttribute : Attribute
    {
        public const string SchemeName = "UserToken";

        public sealed class Handler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, IConfiguration config, IEncryptionService encryptionService)
            : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
        {
            protected override Task<AuthenticateResult> HandleAuthenticateAsync()
            {
                var pass = Request.Headers.Authorization.ToString().Replace("Bearer ", "");
                ClaimToken claimToken = null;
                if (pass.Length >= 10)
                {
                    var opass = $"{pass.Substring(0, 10)}|{config.GetValue<string>("WRXValue")}|{pass.Substring(pass.Length - 10, 10)}";
                    var json = encryptionService.Decrypt(Request.Headers["UserToken"], opass);
                    try { claimToken = JsonSerializer.Deserialize<ClaimToken>(json); } catch (JsonException) { }
                }
                if (claimToken?.UserId == null || claimToken.EndDate < DateTime.Now)
                    return Task.FromResult(AuthenticateResult.Fail("The UserToken is not valid for this bearer token."));

                var claims = new List<Claim> { new(ClaimTypes.NameIdentifier, claimToken.UserId), new(ClaimTypes.Name, claimToken.UserName ?? "") };
                claims.AddRange((claimToken.Roles ?? []).Select(role => new Claim(ClaimTypes.Role, role)));
                return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(new ClaimsIdentity(claims, SchemeName)), SchemeName)));
            }
        }
    }
}
