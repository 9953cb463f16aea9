/*
 * Runs at the OpenID Connect user-information step to tie the external sign-in to a local ASP.NET
 * Identity user. It checks the email against ISeedData and creates the user and an external login
 * when they are missing. It then makes the stored roles match those ISeedData returns, adds role,
 * name, id, email, security stamp and method claims to the incoming principal, and signs the user
 * in. Every async Identity call is blocked on synchronously, and a failed check signs out of both
 * the OpenIdConnect and Cookies schemes and then throws.
 */
namespace NorvaVel.Reports.Web.Extensions;

using NorvaVel.Reports.Core;
using NorvaVel.Reports.Core.Interfaces;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;

public static class OktaClaimsTransformation
{
    public static void Transform(UserInformationReceivedContext context)
    {
        // Services resolved here belong to a scope created for this call and are disposed when the
        // using block ends.
        using (IServiceScope scope = context.HttpContext.RequestServices.CreateScope())
        {
            SignInManager<IdentityUser> signInManager = scope.ServiceProvider.GetService<SignInManager<IdentityUser>>();

            ILoggerFactory loggingFactory = scope.ServiceProvider.GetRequiredService<ILoggerFactory>();
            var logger = loggingFactory.CreateLogger("OktaClaimsTransformation");

            ISeedData seedData = scope.ServiceProvider.GetService<ISeedData>();

            string sub = context.Principal.FindFirstValue("sub");
            string loginProvider = "OpenIdConnect";

            // The provider name and display name are both "OpenIdConnect", and the "sub" claim is
            // the provider key that AddLoginAsync stores for the user.
            var externalLoginInfo = new ExternalLoginInfo(context.Principal, loginProvider, sub, loginProvider);

            IfNotValidStopAndSignOut(context, externalLoginInfo == null);

            string email = externalLoginInfo.Email();

            // An email that the seed data rejects ends the sign-in at the next check, which signs
            // out and throws.
            bool validUser = seedData.IsValidUser(email);

            IfNotValidStopAndSignOut(context, !validUser);

            // add user to database if they don't exist
            IdentityResult identityResult = null;
            // The lookup is by email, so an existing local user with the same address is reused no
            // matter which "sub" value arrived.
            var user = signInManager.UserManager.FindByEmailAsync(email).GetAwaiter().GetResult();
            if (user == null)
            {
                // The user name is the email. EmailConfirmed is set only when the claim text is
                // exactly "True", because the comparison is ordinal, so "true" gives false.
                user = new IdentityUser
                {
                    UserName = email,
                    Email = email,
                    EmailConfirmed = context.Principal.FindFirstValue("email_verified") == "True"
                };

                LoggingExtension.LogApplication(logger, $"SSO - User does not exist, creating new user {email}.");
                identityResult = signInManager.UserManager.CreateAsync(user).GetAwaiter().GetResult();

                IfNotValidStopAndSignOut(context, !identityResult.Succeeded);
            }

            // add login provider if it doesn't exist for user
            IList<UserLoginInfo> userLogins = signInManager.UserManager.GetLoginsAsync(user).GetAwaiter().GetResult();
            // Any stored login counts, even one from another provider, so the OpenIdConnect login
            // is added only for users who have no logins at all.
            bool loginExists = userLogins != null && userLogins.Count > 0;
            if (!loginExists)
            {
                signInManager.UserManager.AddLoginAsync(user, externalLoginInfo).GetAwaiter().GetResult();
            }

            List<string> userRolesFromOkta = seedData.GetRolesFromOkta(email).ToList();
            IList<string> userRoles = signInManager.UserManager.GetRolesAsync(user).GetAwaiter().GetResult();

            // The comparison sorts both lists first, so the order of roles does not matter but
            // duplicates do: ["A","B"] equals ["B","A"], while ["A","A"] does not equal ["A"].
            var rolesAreTheSame = userRolesFromOkta.OrderBy(e => e).SequenceEqual(userRoles.OrderBy(e => e));

            if (!rolesAreTheSame)
            {
                LoggingExtension.LogApplication(logger, $"SSO - Roles do not match, updating roles from {string.Join(", ", userRoles)} to {string.Join(", ", userRolesFromOkta)}.");
                // When the lists differ, every stored role is removed before the external list is
                // added, so the stored set ends up replaced rather than merged.
                signInManager.UserManager.RemoveFromRolesAsync(user, userRoles).GetAwaiter().GetResult();
                signInManager.UserManager.AddToRolesAsync(user, userRolesFromOkta).GetAwaiter().GetResult();
            }

            // The role claims come from the seed-data list and not from the stored roles.
            foreach (var claimRole in userRolesFromOkta)
            {
                ((ClaimsIdentity)context.Principal.Identity).AddClaim(new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/role", claimRole));
            }

            ((ClaimsIdentity)context.Principal.Identity).AddClaim(new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", externalLoginInfo.Name()));
            ((ClaimsIdentity)context.Principal.Identity).AddClaim(new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier", user.Id));
            ((ClaimsIdentity)context.Principal.Identity).AddClaim(new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress", externalLoginInfo.Email()));
            ((ClaimsIdentity)context.Principal.Identity).AddClaim(new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/sid", user.SecurityStamp));
            ((ClaimsIdentity)context.Principal.Identity).AddClaim(new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/authenticationmethod", loginProvider));

            // sign user in
            signInManager.SignInAsync(user, true).GetAwaiter().GetResult();

            LoggingExtension.LogApplication(logger, "SSO - Signing user in: " + user?.UserName + ".");
        }

    }
    /// <summary>
    /// When the condition is true, signs out of both schemes and then throws, so none of the
    /// caller's later steps run. When it is false, it does nothing.
    /// </summary>
    private static void IfNotValidStopAndSignOut(UserInformationReceivedContext context, bool condition)
    {
        if (condition)
        {
            context.HttpContext.SignOutAsync("OpenIdConnect").GetAwaiter().GetResult();
            context.HttpContext.SignOutAsync("Cookies").GetAwaiter().GetResult();
            // The exception ends the user-information step after both sign-outs have completed.
            throw new Exception("OKTA User Permission Denied");
        }
    }
}
