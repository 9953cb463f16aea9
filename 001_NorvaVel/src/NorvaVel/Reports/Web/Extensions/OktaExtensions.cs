/*
 * Helpers for reading OpenID Connect sign-in data. The async method rebuilds an ExternalLoginInfo
 * from the "OpenIdConnect" scheme's authentication result, and the others each read one claim from
 * an ExternalLoginInfo's principal.
 */
namespace NorvaVel.Reports.Web.Extensions;

using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Identity;

public static class OktaExtensions
{
    private const string LoginProviderKey = "LoginProvider";

    public static async Task<ExternalLoginInfo?> GetExternalLoginInfoFromOktaAsync(this SignInManager<IdentityUser> signInManager)
    {
        var result = await signInManager.Context.AuthenticateAsync("OpenIdConnect");

        var items = result?.Properties?.Items;
        // Returns null when authentication produced no principal or its properties have no
        // "LoginProvider" item.
        if (result?.Principal == null || items == null || !items.ContainsKey(LoginProviderKey))
        {
            return null;
        }

        string providerKey = result.Principal.FindFirstValue("sub");
        var provider = items[LoginProviderKey];

        // A principal without a "sub" claim also gives null, since the login cannot be keyed.
        if (providerKey == null || provider == null)
        {
            return null;
        }

        var providerDisplayName = provider;
        // The provider value doubles as the display name. The tokens and properties from the
        // result are carried along on the returned object.
        return new ExternalLoginInfo(result.Principal, provider, providerKey, providerDisplayName)
        {
            AuthenticationTokens = result.Properties.GetTokens(),
            AuthenticationProperties = result.Properties
        };
    }


    public static string Sub(this ExternalLoginInfo externalLoginInfo)
    {
        // A missing claim gives null, and the null-coalescing to null leaves the value unchanged.
        return externalLoginInfo.Principal.FindFirstValue("sub") ?? null;
    }

    public static string Email(this ExternalLoginInfo externalLoginInfo)
    {
        return externalLoginInfo.Principal.FindFirstValue("email") ?? null;
    }

    public static bool EmailVerified(this ExternalLoginInfo externalLoginInfo)
    {
        // The check is an ordinal match against "True", so "true" or a missing claim returns
        // false.
        return externalLoginInfo.Principal.FindFirstValue("email_verified") == "True";
    }

    public static string Name(this ExternalLoginInfo externalLoginInfo)
    {
        return externalLoginInfo.Principal.FindFirstValue("name") ?? null;
    }
}
