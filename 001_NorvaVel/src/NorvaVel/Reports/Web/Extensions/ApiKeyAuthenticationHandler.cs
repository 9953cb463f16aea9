namespace NorvaVel.Reports.Web.Extensions;

using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using System.Threading.Tasks;

/// <summary>
/// Authenticates /extapi calls by API key, sent as HTTP Basic credentials "key name:key". The
/// principal carries the claim API_KEY = key name, read by ApiKeyPermissionFilter and
/// AllowedHostsActionFilter. Keys that may use the Management API get the role API_KEY; keys that
/// may use the Report Designer API and have an assigned user in the Publisher role act as that
/// user, with the role Publisher and the claim Publisher = key name. A key without an assigned user
/// is named in the user id as "API_KEY" + name, the form the application log reads as a master key.
/// </summary>
public class ApiKeyAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    public const string SchemeName = "ApiKey";

    private readonly IAPIKeysService apiKeysService;
    private readonly UserManager<IdentityUser> userManager;

    public ApiKeyAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder,
        IAPIKeysService apiKeysService, UserManager<IdentityUser> userManager)
        : base(options, logger, encoder)
    {
        this.apiKeysService = apiKeysService;
        this.userManager = userManager;
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (!AuthenticationHeaderValue.TryParse(Request.Headers.Authorization, out var header)
            || !"Basic".Equals(header.Scheme, StringComparison.OrdinalIgnoreCase) || header.Parameter == null)
            return AuthenticateResult.NoResult();

        string[] credentials;
        try
        {
            credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter)).Split(':', 2);
        }
        catch (FormatException)
        {
            return AuthenticateResult.Fail("The API key credentials are malformed.");
        }
        if (credentials.Length != 2 || string.IsNullOrEmpty(credentials[0]) || string.IsNullOrEmpty(credentials[1])
            || !apiKeysService.IsValidKey(credentials[0], credentials[1]))
            return AuthenticateResult.Fail("The API key is not valid.");

        var apiKey = apiKeysService.GetAPIKey(credentials[0]);
        var user = string.IsNullOrEmpty(apiKey.UserID) ? null : await userManager.FindByIdAsync(apiKey.UserID);
        var claims = new List<Claim>
        {
            new Claim("API_KEY", apiKey.Name),
            new Claim(ClaimTypes.Name, apiKey.Name),
            new Claim(ClaimTypes.NameIdentifier, user?.Id ?? WebReportsKeys.Roles.API_KEY + apiKey.Name)
        };
        if (ApiKeyTypePolicy.AllowsManagementApi(apiKey.KeyType))
            claims.Add(new Claim(ClaimTypes.Role, WebReportsKeys.Roles.API_KEY));
        if (ApiKeyTypePolicy.AllowsReportDesignerApi(apiKey.KeyType) && user != null && await userManager.IsInRoleAsync(user, WebReportsKeys.Roles.PUBLISHER))
        {
            claims.Add(new Claim(ClaimTypes.Role, WebReportsKeys.Roles.PUBLISHER));
            claims.Add(new Claim(WebReportsKeys.Roles.PUBLISHER, apiKey.Name));
        }

        var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, SchemeName));
        return AuthenticateResult.Success(new AuthenticationTicket(principal, SchemeName));
    }
}
