namespace NorvaVel.Reports.Web.Extensions;

using NorvaVel.Reports.Core.Models.Options;
using Microsoft.AspNetCore.Authentication.OAuth;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;

/// <summary>
/// Runs when the CAIA or OIDC provider has issued its tokens: reads the email from the user
/// information endpoint, finds the local Identity account by it (creating one with the role User
/// unless OIDC:BlockUserCreation), applies the role mapping and the Admin setting, and hands on the
/// account's own principal, so the sign-in is an ordinary Identity sign-in. Any refusal throws,
/// which ends the sign-in as a remote failure.
/// </summary>
public static class OAuthClaimsTransformation
{
    /// <param name="admin">Semicolon-separated emails of the accounts that get the role Admin.</param>
    /// <param name="oidc">The OIDC settings; null for CAIA, which has no role mapping.</param>
    public static async Task Transform(OAuthCreatingTicketContext context, string admin, OIDCOptions oidc)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, context.Options.UserInformationEndpoint);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", context.AccessToken);
        using var response = await context.Backchannel.SendAsync(request, context.HttpContext.RequestAborted);
        response.EnsureSuccessStatusCode();
        using var userInformation = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        string email = userInformation.RootElement.TryGetProperty("email", out var emailElement) ? emailElement.GetString() : null;
        if (string.IsNullOrEmpty(email))
            throw new InvalidOperationException("The identity provider returned no email.");

        var signInManager = context.HttpContext.RequestServices.GetRequiredService<SignInManager<IdentityUser>>();
        var roleManager = context.HttpContext.RequestServices.GetRequiredService<RoleManager<IdentityRole>>();
        var userManager = signInManager.UserManager;
        var user = await userManager.FindByEmailAsync(email);
        if (user == null)
        {
            if (oidc?.BlockUserCreation == true)
                throw new InvalidOperationException("User creation is blocked: " + email);
            user = new IdentityUser { UserName = email, Email = email, EmailConfirmed = true };
            Check(await userManager.CreateAsync(user));
            Check(await userManager.AddToRoleAsync(user, "User"));
        }

        if (oidc?.RoleMapping == true)
        {
            var mapped = new List<string>();
            foreach (var role in ReadRoleClaim(context, oidc))
            {
                if (await roleManager.RoleExistsAsync(role))
                    mapped.Add(role);
            }
            var current = await userManager.GetRolesAsync(user);
            Check(await userManager.RemoveFromRolesAsync(user, current.Except(mapped, StringComparer.OrdinalIgnoreCase)));
            Check(await userManager.AddToRolesAsync(user, mapped.Except(current, StringComparer.OrdinalIgnoreCase)));
        }

        if ((admin ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Contains(email, StringComparer.OrdinalIgnoreCase)
            && !await userManager.IsInRoleAsync(user, "Admin"))
            Check(await userManager.AddToRoleAsync(user, "Admin"));

        context.Principal = await signInManager.CreateUserPrincipalAsync(user);
    }

    /// <summary>
    /// The role values at RoleClaimPath ("{component}.{component}") in the payload of the ID token,
    /// or of the access token when RoleTokenLocation is "AccessToken"; a single string or an array.
    /// </summary>
    private static IEnumerable<string> ReadRoleClaim(OAuthCreatingTicketContext context, OIDCOptions oidc)
    {
        string token = string.Equals(oidc.RoleTokenLocation, "AccessToken", StringComparison.OrdinalIgnoreCase)
            ? context.AccessToken
            : context.TokenResponse.Response?.RootElement.TryGetProperty("id_token", out var idToken) == true ? idToken.GetString() : null;
        string[] parts = token?.Split('.');
        if (parts == null || parts.Length < 2 || string.IsNullOrEmpty(oidc.RoleClaimPath))
            return [];

        using var payload = JsonDocument.Parse(WebEncoders.Base64UrlDecode(parts[1]));
        JsonElement element = payload.RootElement;
        foreach (var component in oidc.RoleClaimPath.Split('.'))
        {
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(component, out element))
                return [];
        }
        return element.ValueKind switch
        {
            JsonValueKind.String => [element.GetString()],
            JsonValueKind.Array => element.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()).ToList(),
            _ => []
        };
    }

    private static void Check(IdentityResult result)
    {
        if (!result.Succeeded)
            throw new InvalidOperationException(string.Join(" ", result.Errors.Select(e => e.Description)));
    }
}
