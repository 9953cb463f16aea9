/*
 * Drives the sign-in and account pages end to end through in-memory hosts of the program, reading
 * each returned page and posting its form back with only the fields a user would type. Most tests
 * share the DefaultHost fixture, where three failures lock an account for 20 minutes, and the
 * MailSink fixture. A test that needs other settings or an unregistered installation builds a
 * SettingsHost through WithHostAsync, which disposes it afterwards. Every form post goes through
 * SubmitAsync, which takes the hidden fields, including the antiforgery token, from a page read
 * just before, so each post depends on that earlier read. Mail tests first point the shared host's
 * email profile at the sink with ConfigureMail.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Negotiate;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Connections.Features;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.TestHost;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Web.Extensions;
using Xunit;

namespace NorvaVel.Reports.Tests;

/// <summary>
/// The sign-in and account jobs through the program's host, as a browser goes
/// through them: each page is read for its form (action, hidden fields, the antiforgery token among
/// them) and posted back. Mails come from stubs/MailSink, which the email profile points at as the
/// settings page stores it. A job that needs another sign-in method or an unregistered installation
/// starts a host of its own; Okta, CAIA and OIDC sign in on the form of stubs/SignInServer.
/// </summary>
public sealed class AccountJobTests(AccountJobTests.DefaultHost host, MailSink mail)
    : IClassFixture<AccountJobTests.DefaultHost>, IClassFixture<MailSink>
{
    /// <summary>
    /// The password every local test user here is created with; the activation test also sets it as
    /// the new password, so it has to pass the same rules that reject "short" there.
    /// </summary>
    private const string Password = "Secret@Pass01";

    [Fact]
    public async Task SignInWithUserNameAndPasswordLocksOutAfterTheConfiguredFailures()
    {
        // The user names carry a per-test prefix (a1., a2., …) because DefaultHost is a class
        // fixture: one host and its user store serve every test of this class, so names must not
        // collide between tests.
        await host.CreateUserAsync("a1.anna", Password);
        await host.CreateUserAsync("a1.ben", Password);
        // Each call to host.Client() gives a separate client, so the later sign-in of a1.ben is
        // made on its own client.
        var client = host.Client();

        // Empty fields: the page comes back saying what is missing, and nobody is signed in.
        var response = await SubmitAsync(client, "/Login", new() { ["UserName"] = "", ["Password"] = "" });
        // A form with empty fields still answers 200: the page is shown again with its validation
        // text instead of redirecting.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("Enter user name", await response.Content.ReadAsStringAsync());
        // A protected page answers with a redirect rather than 200 when nobody is signed in, which
        // is how the test shows the empty post signed no one in.
        Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/Reports/Index")).StatusCode);

        // The configured 3 failures lock the account for the configured 20 minutes, the right
        // password included.
        foreach (var (password, message) in new[] { ("wrong-1", "Login failed."), ("wrong-2", "Login failed."),
            ("wrong-3", "Please wait 20 minutes"), (Password, "Please wait 20 minutes") })
        {
            // Trace with MaxFailedAccessAttempts = 3: the first two wrong passwords give "Login
            // failed."; the third reaches the limit and already shows the 20-minute wait; the
            // fourth, with the right password, is still refused because the account is locked out.
            response = await SubmitAsync(client, "/Login", new() { ["UserName"] = "a1.anna", ["Password"] = password });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains(message, await response.Content.ReadAsStringAsync());
        }

        // Another user signs in to the page the return URL names, then to the catalogue.
        var ben = host.Client();
        // "%2FLogs%2FIndex" is the URL-encoded "/Logs/Index"; after a successful sign-in the post
        // redirects there instead of to the default page.
        response = await SubmitAsync(ben, "/Login?returnUrl=%2FLogs%2FIndex", new() { ["UserName"] = "a1.ben", ["Password"] = Password });
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal("/Logs/Index", response.Headers.Location.OriginalString);
        // PageAsync asserts 200, so the client stays signed in after the sign-in redirect; the
        // page also shows the signed-in user's name.
        var page = await PageAsync(ben, "/Reports/Index");
        Assert.Contains("id=\"mainContent\"", page);
        Assert.Contains("a1.ben", page);
    }

    [Fact]
    public async Task TwoFactorEnrolmentThenTheCodeAtEverySignIn()
    {
        // Two settings turn on two-factor sign-in; the MFAAddress value becomes the label of the
        // otpauth URI, URL-encoded as "NorvaVel%20Reports" as the assertion below shows.
        await WithHostAsync(new() { ["Authentication:MFAEnabled"] = "true", ["Authentication:MFAAddress"] = "NorvaVel Reports" }, async mfa =>
        {
            await mfa.CreateUserAsync("a2.mia", Password);
            var client = mfa.Client();

            // The first sign-in shows the QR code of the authenticator URI and its shared key.
            var response = await SubmitAsync(client, "/Login", new() { ["UserName"] = "a2.mia", ["Password"] = Password });
            // With two-factor on, a correct password does not sign in yet: the post redirects to
            // LoginMFA, whose Location may carry a query, hence StartsWith.
            Assert.StartsWith("/Home/LoginMFA", response.Headers.Location.OriginalString);
            var page = await PageAsync(client, response.Headers.Location.OriginalString);
            Assert.Contains("id=\"authenticatorQr\"", page);
            // The authenticator URI sits in a hidden field, so Fields reads it HTML-decoded; its
            // secret query parameter is the shared key from which ProgramHost.AuthenticatorCode
            // computes codes.
            var uri = new Uri(Fields(page)["AuthenticatorUri"]);
            Assert.StartsWith("otpauth://totp/NorvaVel%20Reports", uri.OriginalString);
            var secret = QueryHelpers.ParseQuery(uri.Query)["secret"].ToString();

            // A wrong code is refused on the page; the code of the shared key enables two-factor.
            response = await SubmitAsync(client, page, "/Home/LoginMFA", new() { ["Code"] = "000000" });
            // The refused post answers 200 with the LoginMFA page again, which still carries the
            // form to post the next code from.
            Assert.Contains("Invalid authentication code", await response.Content.ReadAsStringAsync());
            // The refused page's own text is passed as the page, so its hidden fields and
            // antiforgery token go with the next post instead of reloading LoginMFA.
            response = await SubmitAsync(client, await response.Content.ReadAsStringAsync(), "/Home/LoginMFA", new() { ["Code"] = ProgramHost.AuthenticatorCode(secret, DateTimeOffset.UtcNow) });
            // Enabling two-factor ends in a redirect to /Logout, and signing out leads to /Login,
            // where the confirmation is shown; after enrolment the user has to sign in again.
            Assert.Equal("/Logout", response.Headers.Location.OriginalString);
            Assert.Equal("/Login", (await client.GetAsync("/Logout")).Headers.Location.OriginalString);
            Assert.Contains("Authentication code has ben enabled successfully", await PageAsync(client, "/Login"));

            // The management API's sign-in asks for the code too.
            Assert.Contains("\"MFA\":true", await (await mfa.Client().PostAsJsonAsync("/api/ServiceOktaAccount/Login", new { UserName = "a2.mia", Password })).Content.ReadAsStringAsync());

            // From now on the password leads to the code, which signs in.
            response = await SubmitAsync(client, "/Login", new() { ["UserName"] = "a2.mia", ["Password"] = Password });
            // The second sign-in lands on the same LoginMFA page, now without the QR code, because
            // the authenticator is already enrolled.
            page = await PageAsync(client, response.Headers.Location.OriginalString);
            Assert.DoesNotContain("authenticatorQr", page);
            // The code is computed 30 seconds ahead, the next authenticator time step, so it
            // normally differs from the code just used for enrolment; the sign-in accepts it and
            // redirects to /Reports.
            response = await SubmitAsync(client, page, "/Home/LoginMFA", new() { ["Code"] = ProgramHost.AuthenticatorCode(secret, DateTimeOffset.UtcNow.AddSeconds(30)) });
            Assert.Equal("/Reports", response.Headers.Location.OriginalString);
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/Reports/Index")).StatusCode);
        });
    }

    [Fact]
    public async Task OktaSignInThroughTheSignInStandIn()
    {
        // The SignInServer's directory: the first user belongs to "WR Admins", one of the
        // application's groups; the second belongs only to "Contractors", which the application
        // does not list.
        using var signIn = new SignInServer("""
            { "users": [
                { "id": "00u1", "login": "olga@example.com", "email": "olga@example.com", "firstName": "Olga", "lastName": "Admin", "status": "ACTIVE", "password": "Okta-Pass1", "groups": [ "WR Admins" ] },
                { "id": "00u2", "login": "carl@example.com", "email": "carl@example.com", "firstName": "Carl", "lastName": "Outside", "status": "ACTIVE", "password": "Okta-Pass1", "groups": [ "Contractors" ] } ],
              "applications": [ { "name": "NorvaVel Reports", "groups": [ "WR Admins", "WR Users" ] } ] }
            """);
        // OktaDomain is the SignInServer's HTTPS address; Admin and User name the directory groups
        // for the program's roles, and the "WR Admins" user ends up with the Admin role below.
        await WithHostAsync(new()
        {
            ["Authentication:Method"] = "Okta",
            ["Okta:OktaDomain"] = signIn.HttpsUrl,
            ["Okta:ClientId"] = "wr-client",
            ["Okta:OktaApp"] = "NorvaVel Reports",
            ["Okta:Admin"] = "WR Admins",
            ["Okta:User"] = "WR Users"
        }, async okta =>
        {
            foreach (var (email, signedIn) in new[] { ("olga@example.com", true), ("carl@example.com", false) })
            {
                // The handler reads the sign-in form's address from Okta's discovery document.
                var client = okta.Client();
                var challenge = await client.GetAsync("https://localhost/Login");
                // HttpUrl differs from the configured HttpsUrl, so this assertion holds only when
                // the authorize address comes from the discovery document rather than from
                // OktaDomain.
                Assert.StartsWith(signIn.HttpUrl + "/oauth2/default/v1/authorize?", challenge.Headers.Location.OriginalString);
                var query = QueryHelpers.ParseQuery(challenge.Headers.Location.Query);
                Assert.Equal("wr-client", query["client_id"]);
                Assert.Equal("https://localhost/signin-oidc", query["redirect_uri"]);
                // The scope is a space-separated list; only the presence of email in it is
                // checked.
                Assert.Contains("email", query["scope"].ToString().Split(' '));

                // Okta signs the user in and posts the code back; the handler redeems it, checks the
                // signed ID token and reads the user information, and the directory's groups decide.
                var callback = await SignInServer.SignInAsync(client, challenge, email, "Okta-Pass1");
                Assert.Equal(HttpStatusCode.Redirect, callback.StatusCode);
                if (signedIn)
                {
                    // For the admin-group user the callback leads to /OktaCallback, which
                    // redirects to the root; the reports page then opens, and the local account
                    // found by the email holds exactly the Admin role.
                    Assert.Equal("/OktaCallback", callback.Headers.Location.OriginalString);
                    Assert.Equal("/", (await client.GetAsync("https://localhost/OktaCallback")).Headers.Location.OriginalString);
                    Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("https://localhost/Reports/Index")).StatusCode);
                    using var scope = okta.Host.Services.CreateScope();
                    var users = scope.ServiceProvider.GetRequiredService<UserManager<IdentityUser>>();
                    Assert.Equal(new[] { "Admin" }, await users.GetRolesAsync(await users.FindByEmailAsync(email)));
                }
                else
                {
                    // The user outside the application's groups gets the denial page, and a later
                    // visit to /OktaCallback sends the same client back there.
                    Assert.Equal("/OKTAPermissionDenied", callback.Headers.Location.OriginalString);
                    Assert.Contains("Your Okta account has no access", await PageAsync(client, "https://localhost/OKTAPermissionDenied"));
                    Assert.Equal("/OKTAPermissionDenied", (await client.GetAsync("https://localhost/OktaCallback")).Headers.Location.OriginalString);
                }
            }
        });
    }

    [Fact]
    public async Task CaiaAndOidcSignInThroughTheConfiguredProvider()
    {
        // Both users' groups hold Scheduler and a role the program doesn't know; one user has no email.
        using var signIn = new SignInServer("""
            { "users": [
                { "id": "u1", "login": "boss", "email": "boss@example.com", "status": "ACTIVE", "password": "Pass-0001", "groups": [ "Scheduler", "Auditor" ] },
                { "id": "u2", "login": "mo", "email": "mo@example.com", "status": "ACTIVE", "password": "Pass-0001", "groups": [ "Scheduler", "Auditor" ] },
                { "id": "u3", "login": "nomail", "status": "ACTIVE", "password": "Pass-0001" } ] }
            """);
        // All four endpoints point at the same SignInServer paths for both providers; each method
        // gets its own host through WithHostAsync.
        var endpoints = signIn.HttpUrl + "/oauth2/default/v1/";
        foreach (var method in new[] { "CAIA", "OIDC" })
        {
            // The OIDC role settings are given to both hosts, but the expected roles below show
            // only the OIDC run mapping ID-token groups into roles.
            await WithHostAsync(new()
            {
                ["Authentication:Method"] = method,
                [method + ":AuthorizationEndpoint"] = endpoints + "authorize",
                [method + ":TokenEndpoint"] = endpoints + "token",
                [method + ":UserInformationEndpoint"] = endpoints + "userinfo",
                [method + ":LogoutEndpoint"] = endpoints + "logout",
                [method + ":Callback"] = "/signin-provider",
                [method + ":ClientId"] = "wr-" + method,
                [method + ":ClientSecret"] = "secret",
                [method + ":Admin"] = "boss@example.com",
                ["OIDC:RoleMapping"] = "true",
                ["OIDC:RoleClaimPath"] = "groups",
                ["OIDC:RoleTokenLocation"] = "IDToken"
            }, async oauth =>
            {
                // Expected roles: boss, whose email is the configured Admin, gets Admin plus
                // Scheduler under OIDC, with Auditor left out as unknown, and Admin plus User
                // under CAIA; mo gets only Scheduler or User; nomail has null roles because its
                // run ends at the denial.
                foreach (var (login, email, roles) in new[] { ("boss", "boss@example.com", method == "OIDC" ? new[] { "Admin", "Scheduler" } : ["Admin", "User"]),
                    ("mo", "mo@example.com", method == "OIDC" ? ["Scheduler"] : ["User"]), ("nomail", null, null) })
                {
                    var client = oauth.Client();
                    var challenge = await client.GetAsync("https://localhost/Login");
                    Assert.StartsWith(endpoints + "authorize?", challenge.Headers.Location.OriginalString);
                    var query = QueryHelpers.ParseQuery(challenge.Headers.Location.Query);
                    Assert.Equal("wr-" + method, query["client_id"]);
                    Assert.Equal("https://localhost/signin-provider", query["redirect_uri"]);
                    // Only OIDC adds openid to the requested scopes; for CAIA both sides of the
                    // comparison are false.
                    Assert.Equal(method == "OIDC", query["scope"].ToString().Split(' ').Contains("openid"));

                    var callback = await SignInServer.SignInAsync(client, challenge, login, "Pass-0001");
                    if (email == null)
                    {
                        // A provider that names no email is refused.
                        Assert.Equal("/Home/PermissionDenied", callback.Headers.Location.OriginalString);
                        // The nomail user skips the role and logout checks, so its null roles are
                        // never read.
                        continue;
                    }
                    // Both providers return to /Home/IDmeCallback, which sends a signed-in user on
                    // to /Reports.
                    Assert.Equal("/Home/IDmeCallback", callback.Headers.Location.OriginalString);
                    Assert.Equal("/Reports", (await client.GetAsync("https://localhost/Home/IDmeCallback")).Headers.Location.OriginalString);
                    using (var scope = oauth.Host.Services.CreateScope())
                    {
                        var users = scope.ServiceProvider.GetRequiredService<UserManager<IdentityUser>>();
                        // Both role lists are sorted before comparing, so the order in which the
                        // user manager returns roles does not matter.
                        Assert.Equal(roles.Order(), (await users.GetRolesAsync(await users.FindByEmailAsync(email))).Order());
                    }
                    var logout = await client.GetAsync("https://localhost/Logout");
                    // Signing out under OIDC continues at the provider's logout endpoint, while
                    // CAIA signs out locally and goes to /Login.
                    Assert.Equal(method == "OIDC" ? endpoints + "logout" : "/Login", logout.Headers.Location.OriginalString);
                }

                // Without a signed-in user the callback goes to the access-denied page.
                Assert.Equal("/Home/PermissionDenied", (await oauth.Client().GetAsync("/Home/IDmeCallback")).Headers.Location.OriginalString);
            });
        }
    }

    [Fact]
    public async Task WindowsSignInNegotiatesWithTheBrowser()
    {
        await WithHostAsync(new() { ["Authentication:Method"] = "Windows" }, async windows =>
        {
            // Every page asks the browser for Negotiate; the sign-in page has nothing to show. Negotiate
            // keeps its state on the connection, which TestServer leaves to the request.
            var server = windows.Host.GetTestServer();
            // The local helper sends one request straight through TestServer.SendAsync, which lets
            // the test set features on the HttpContext before the pipeline runs; each call
            // installs a new ConnectionItemsFeature.
            async Task<HttpContext> SendAsync(string url) => await server.SendAsync(context =>
            {
                context.Request.Path = url;
                context.Features.Set<IConnectionItemsFeature>(new ConnectionItemsFeature());
            });
            foreach (var url in new[] { "/Reports/Index", "/Logs/Index" })
            {
                var response = (await SendAsync(url)).Response;
                Assert.Equal(StatusCodes.Status401Unauthorized, response.StatusCode);
                // With no Authorization header the answer is 401 carrying the bare Negotiate
                // challenge.
                Assert.Equal("Negotiate", response.Headers.WWWAuthenticate);
            }
            // The sign-in page redirects to the denial page, and that page answers 200 to the same
            // unauthenticated request, so the redirect does not lead back to a challenge.
            Assert.Equal("/Home/PermissionDenied", (await SendAsync("/Login")).Response.Headers.Location);
            Assert.Equal(StatusCodes.Status200OK, (await SendAsync("/Home/PermissionDenied")).Response.StatusCode);

            // A Windows identity becomes the local account of its name through the claims transformation.
            var schemes = windows.Host.Services.GetRequiredService<IAuthenticationSchemeProvider>();
            // A real Negotiate exchange is not run here; instead the test checks that the
            // Negotiate scheme is served by NegotiateHandler and that the scoped
            // IClaimsTransformation is WindowsAuthenticationClaimsTransformation.
            Assert.Equal(typeof(NegotiateHandler), (await schemes.GetSchemeAsync(NegotiateDefaults.AuthenticationScheme)).HandlerType);
            using var scope = windows.Host.Services.CreateScope();
            Assert.IsType<WindowsAuthenticationClaimsTransformation>(scope.ServiceProvider.GetRequiredService<IClaimsTransformation>());
        });
    }

    [Fact]
    public async Task HeaderSignInByTheUserNameAReverseProxySets()
    {
        // CustomSSO turns on header sign-in, and CustomSSOHeader names the request header that
        // carries the user name.
        await WithHostAsync(new() { ["CustomSSO"] = "true", ["CustomSSOHeader"] = "X-Remote-User" }, async sso =>
        {
            await sso.CreateUserAsync("a6.sam", Password);
            // a6.sam has a local account and is signed in by the header alone; a6.nobody has none,
            // is sent to the denial page, and the reports page then redirects, so no session was
            // made.
            foreach (var (user, location) in new[] { ("a6.sam", "/Reports"), ("a6.nobody", "/Home/PermissionDenied") })
            {
                var client = sso.Client();
                // DefaultRequestHeaders puts the header on every request of that client, as a
                // reverse proxy in front of the program would.
                client.DefaultRequestHeaders.Add("X-Remote-User", user);
                Assert.Equal(location, (await client.GetAsync("/Login")).Headers.Location.OriginalString);
                Assert.Equal(user == "a6.sam" ? HttpStatusCode.OK : HttpStatusCode.Redirect, (await client.GetAsync("/Reports/Index")).StatusCode);
            }

            // Without the header the sign-in page is shown.
            Assert.Contains("\"name\":\"UserName\"", await PageAsync(sso.Client(), "/Login"));
        });
    }

    [Fact]
    public async Task SignOutEndsTheSession()
    {
        // The same sign-out is checked once with a non-persistent and once with a persistent
        // sign-in, each on a fresh client.
        await host.CreateUserAsync("a7.sue", Password);
        foreach (var persistent in new[] { "false", "true" })
        {
            var client = host.Client();
            // The sign-in response is not checked; the 200 from the reports page that follows is
            // what shows the sign-in worked.
            await SubmitAsync(client, "/Login", new() { ["UserName"] = "a7.sue", ["Password"] = Password, ["Persistent"] = persistent });
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/Reports/Index")).StatusCode);

            Assert.Equal("/Login", (await client.GetAsync("/Logout")).Headers.Location.OriginalString);
            // AbsolutePath is defined only for an absolute URI, so this also needs the challenge
            // redirect to be absolute; comparing the path alone ignores any return URL in its
            // query.
            Assert.Equal("/Login", (await client.GetAsync("/Reports/Index")).Headers.Location.AbsolutePath);
        }

        // Signing out when not signed in leads to the sign-in page as well.
        Assert.Equal("/Login", (await host.Client().GetAsync("/Logout")).Headers.Location.OriginalString);
    }

    [Fact]
    public async Task PasswordResetMailHoldsTheResetLink()
    {
        // The profile is stored on the shared DefaultHost, and each mail test stores it again, so
        // no test depends on another having run first.
        ConfigureMail();
        await host.CreateUserAsync("a8.rita", Password);
        var client = host.Client();

        // An empty email is answered with the form and a prompt.
        var response = await SubmitAsync(client, "/Home/PasswordRestore", new() { ["Email"] = "" });
        Assert.Contains("Enter E-mail used for user account", await response.Content.ReadAsStringAsync());

        // The unknown and the known address get the same answer, so the page does not tell which
        // addresses have accounts; only the mail sink tells them apart.
        foreach (var email in new[] { "nobody@example.com", "a8.rita@example.com" })
        {
            response = await SubmitAsync(client, "/Home/PasswordRestore", new() { ["Email"] = email });
            Assert.Contains("a mail with a link to reset its password is on its way", await response.Content.ReadAsStringAsync());
        }
        var message = await mail.ReceivedAsync("a8.rita@example.com");
        Assert.Equal("WebReports - Password reset request", message.Subject);
        Assert.StartsWith("http://localhost/Home/PasswordReset/?t=", Link(message));
        // Receiving nothing within 2 seconds is how the test shows the unknown address got no
        // mail.
        Assert.Null(await mail.ReceivedAsync("nobody@example.com", TimeSpan.FromSeconds(2)));
        // The link is built from the request's host, so a host that appsettings.json does not allow is refused.
        var elsewhere = host.Client();
        // Only the Host header differs from the other clients, so the 400 comes from host
        // filtering, not from the page itself.
        elsewhere.DefaultRequestHeaders.Host = "reset.example";
        Assert.Equal(HttpStatusCode.BadRequest, (await elsewhere.GetAsync("/Home/PasswordRestore")).StatusCode);
    }

    [Fact]
    public async Task ResetThePasswordFromTheMailedLink()
    {
        ConfigureMail();
        await host.CreateUserAsync("a9.tom", Password);
        var client = host.Client();
        await SubmitAsync(client, "/Home/PasswordRestore", new() { ["Email"] = "a9.tom@example.com" });
        // Only the path and query of the mailed link are kept, so the client requests them against
        // its own base address.
        var link = new Uri(Link(await mail.ReceivedAsync("a9.tom@example.com"))).PathAndQuery;

        // Each SubmitAsync on the link first reloads the reset page, so every attempt posts hidden
        // fields from a fresh copy of it.
        var response = await SubmitAsync(client, link, new() { ["Password"] = "New@Pass0001", ["RePassword"] = "New@Pass0002" });
        Assert.Contains("Passwords should match", await response.Content.ReadAsStringAsync());
        response = await SubmitAsync(client, link, new() { ["Password"] = "New@Pass0001", ["RePassword"] = "New@Pass0001" });
        Assert.Contains("Your password has been changed.", await response.Content.ReadAsStringAsync());
        // The link serves once.
        response = await SubmitAsync(client, link, new() { ["Password"] = "New@Pass0003", ["RePassword"] = "New@Pass0003" });
        // ASP.NET Core Identity checks reset tokens against the security stamp, which a successful
        // reset changes, so the same t value no longer validates.
        Assert.Contains("Invalid token.", await response.Content.ReadAsStringAsync());

        // The old password now fails, so the form comes back with 200; the new one signs in, which
        // answers with a redirect.
        Assert.Equal(HttpStatusCode.OK, (await SubmitAsync(client, "/Login", new() { ["UserName"] = "a9.tom", ["Password"] = Password })).StatusCode);
        Assert.Equal(HttpStatusCode.Redirect, (await SubmitAsync(client, "/Login", new() { ["UserName"] = "a9.tom", ["Password"] = "New@Pass0001" })).StatusCode);
    }

    [Fact]
    public async Task ActivateAnInvitedAccount()
    {
        // The account and the link as Management/InviteUsersSubmit makes them for its mail (which
        // waits for a tenant registration of the address's domain).
        string link;
        // The program's services are used directly to create the invited account and build its
        // link, with no email profile or tenant needed.
        using (var scope = host.Host.Services.CreateScope())
        {
            var services = scope.ServiceProvider;
            var users = services.GetRequiredService<UserManager<IdentityUser>>();
            var role = await services.GetRequiredService<RoleManager<IdentityRole>>().FindByNameAsync("User");
            // The User role is looked up by name and passed by its id, as the invitation form
            // posts roles.
            await services.GetRequiredService<IManagementService>().CreateUserInvitationAccountAsync(new UserViewModel { Email = "a10.carla@example.com", Role = [role.Id] });
            var user = await users.FindByEmailAsync("a10.carla@example.com");
            // The user id is protected with a protector whose purpose is IKeyVaultService.Default;
            // Protect(string) returns base64url text, so only the two Identity tokens go through
            // UrlEncode.
            var protector = services.GetRequiredService<IDataProtectionProvider>().CreateProtector(services.GetRequiredService<IKeyVaultService>().Default);
            link = $"/Home/Activation/?e={WebUtility.UrlEncode(await users.GenerateEmailConfirmationTokenAsync(user))}" +
                $"&t={WebUtility.UrlEncode(await users.GeneratePasswordResetTokenAsync(user))}&i={protector.Protect(user.Id)}";
        }

        var client = host.Client();
        // A 5-character password breaks the length rule, and the page reports it.
        var response = await SubmitAsync(client, link, new() { ["Password"] = "short", ["RePassword"] = "short" });
        Assert.Contains("at least 8 characters", await response.Content.ReadAsStringAsync());
        response = await SubmitAsync(client, link, new() { ["Password"] = Password, ["RePassword"] = Password });
        Assert.Contains("Your account is active", await response.Content.ReadAsStringAsync());

        // The activated account signs in with its email as user name and goes to /Reports.
        response = await SubmitAsync(client, "/Login", new() { ["UserName"] = "a10.carla@example.com", ["Password"] = Password });
        Assert.Equal("/Reports", response.Headers.Location.OriginalString);
        // A link without its tokens leads to the sign-in page.
        Assert.Equal("/Login", (await client.GetAsync("/Home/Activation")).Headers.Location.OriginalString);
    }

    [Fact]
    public async Task ForgotUserNameMailsIt()
    {
        ConfigureMail();
        await host.CreateUserAsync("a11.uma", Password);
        var client = host.Client();

        // As with the password reset, the unknown address gets the same answer as the known one.
        foreach (var email in new[] { "nobody11@example.com", "a11.uma@example.com" })
        {
            var response = await SubmitAsync(client, "/Home/ForgotUsername", new() { ["Email"] = email });
            Assert.Contains("a mail with its user name is on its way", await response.Content.ReadAsStringAsync());
        }
        var message = await mail.ReceivedAsync("a11.uma@example.com");
        Assert.Equal("WebReports - Forgot Username", message.Subject);
        // The user name appears in bold in the HTML body of the mail.
        Assert.Contains("<strong>a11.uma</strong>", message.HtmlBody);
        Assert.Null(await mail.ReceivedAsync("nobody11@example.com", TimeSpan.FromSeconds(2)));
    }

    [Fact]
    public async Task AccessDeniedAndRegistrationInvalidPages()
    {
        // a12.val holds only the User role, which the settings and maintenance pages refuse.
        await host.CreateUserAsync("a12.val", Password, "User");
        var client = await host.SignedInClientAsync("a12.val", Password);
        foreach (var url in new[] { "/Settings/Configuration", "/Management/Maintenance" })
        {
            var response = await client.GetAsync(url);
            // The redirect is compared by absolute path, which needs an absolute Location, and
            // then followed with its full original string, query included.
            Assert.Equal("/Home/PermissionDenied", response.Headers.Location.AbsolutePath);
            Assert.Contains("You have no permission to open this page.", await PageAsync(client, response.Headers.Location.OriginalString));
        }

        // Unregistered: a page behind the check goes to the registration-invalid page, while the
        // sign-in and account pages stay open.
        await WithHostAsync(new(), async unregistered =>
        {
            // This host is built with registered: false and no settings of its own.
            var admin = unregistered.Client();
            // The built-in admin still signs in normally; only pages behind the registration check
            // are redirected.
            var response = await SubmitAsync(admin, "/Login", new() { ["UserName"] = ProgramHost.AdminName, ["Password"] = ProgramHost.AdminPassword });
            Assert.Equal("/Reports", response.Headers.Location.OriginalString);
            foreach (var url in new[] { "/Reports/Index", "/Logs/Index" })
                Assert.Equal("/Settings/RegistrationInvalid", (await admin.GetAsync(url)).Headers.Location.OriginalString);
            Assert.Contains("not registered", await PageAsync(admin, "/Settings/RegistrationInvalid"));
            // The page it registers on opens with appsettings.json's registration settings.
            Assert.Contains("registrationForm", await PageAsync(admin, "/Settings/Registration"));
            // A new anonymous client gets the password-restore page, so it needs neither sign-in
            // nor registration.
            Assert.Contains("Forgot password", await PageAsync(unregistered.Client(), "/Home/PasswordRestore"));
        }, registered: false);
    }

    /// <summary>The settings page's email profile: SMTP to the sink.</summary>
    private void ConfigureMail()
    {
        // A scope of its own lets the scoped profile service be released once the profile is
        // stored; Port is the sink's port as text because the view model takes a string.
        using var scope = host.Host.Services.CreateScope();
        scope.ServiceProvider.GetRequiredService<IEmailProfileService>().UpdateEmailProfile(new EmailProfileViewModel
        {
            SmtpServer = "127.0.0.1",
            Port = mail.SmtpPort.ToString(),
            SmtpLogin = "mailer",
            SmtpPassword = "secret",
            FromEmail = "reports@norvavel.test"
        });
    }

    /// <summary>
    /// The regex takes the first single-quoted href of the HTML body, and HtmlDecode turns entities
    /// such as &amp;amp; back into URL characters; a mail with no such link gives an empty string.
    /// </summary>
    private static string Link(MimeMessage message) => WebUtility.HtmlDecode(Regex.Match(message.HtmlBody, "href='([^']+)'").Groups[1].Value);

    /// <summary>
    /// Every page read asserts 200, so an unexpected redirect, to the sign-in page for example,
    /// fails at the read rather than later.
    /// </summary>
    private static async Task<string> PageAsync(HttpClient client, string url)
    {
        var response = await client.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>Opens the page and submits its form with the given fields.</summary>
    private static async Task<HttpResponseMessage> SubmitAsync(HttpClient client, string url, Dictionary<string, string> fields) =>
        await SubmitAsync(client, await PageAsync(client, url), null, fields);

    /// <summary>
    /// Posts the page's form as a browser does: its hidden fields (the antiforgery token among
    /// them) and the given ones, to its action (or the given one).
    /// </summary>
    private static async Task<HttpResponseMessage> SubmitAsync(HttpClient client, string page, string action, Dictionary<string, string> fields)
    {
        // Hidden fields come first and the given fields overwrite any of the same name, so a test
        // can replace a hidden value as well as add typed ones.
        var form = Fields(page);
        // A page without an antiforgery token fails here, since its post would be rejected.
        Assert.Contains("__RequestVerificationToken", form.Keys);
        foreach (var field in fields)
            form[field.Key] = field.Value;
        // Without an explicit action the first form tag with a double-quoted action attribute is
        // used, HTML-decoded so an &amp; in its query becomes &.
        action ??= WebUtility.HtmlDecode(Regex.Match(page, "<form[^>]*action=\"([^\"]*)\"").Groups[1].Value);
        return await client.PostAsync(action, new FormUrlEncodedContent(form));
    }

    /// <summary>The hidden fields of a page, the first of each name.</summary>
    private static Dictionary<string, string> Fields(string page)
    {
        var fields = new Dictionary<string, string>();
        // Only input tags whose type attribute is "hidden" in double quotes count; name and value
        // are read inside each tag, a missing value attribute gives an empty value, and TryAdd
        // keeps the first of repeated names.
        foreach (Match input in Regex.Matches(page, "<input[^>]*type=\"hidden\"[^>]*>"))
        {
            var name = Regex.Match(input.Value, "name=\"([^\"]*)\"").Groups[1].Value;
            fields.TryAdd(name, WebUtility.HtmlDecode(Regex.Match(input.Value, "value=\"([^\"]*)\"").Groups[1].Value));
        }
        return fields;
    }

    private static async Task WithHostAsync(Dictionary<string, string> settings, Func<ProgramHost, Task> job, bool registered = true)
    {
        // The host is created and initialised here and disposed in the finally block, so a failing
        // assertion inside the job still shuts it down; registered is true unless a test says
        // otherwise.
        var host = new SettingsHost(settings, registered);
        await host.InitializeAsync();
        try
        {
            await job(host);
        }
        finally
        {
            await host.DisposeAsync();
        }
    }

    /// <summary>The host of the default sign-in, with 3 failures locking an account for 20 minutes.</summary>
    public sealed class DefaultHost : ProgramHost
    {
        /// <summary>
        /// The property builds a new dictionary on each read; these two values drive the lockout
        /// trace in the first test.
        /// </summary>
        protected override IDictionary<string, string> Settings => new Dictionary<string, string>
        {
            ["Authentication:MaxFailedAccessAttempts"] = "3",
            ["Authentication:LockoutTime"] = "20"
        };
    }

    private sealed class ConnectionItemsFeature : IConnectionItemsFeature
    {
        /// <summary>
        /// Each feature starts with an empty ConnectionItems, and the Windows test creates one
        /// feature per request, so the Negotiate handler never finds state left by an earlier
        /// request.
        /// </summary>
        public IDictionary<object, object> Items { get; set; } = new ConnectionItems();
    }

    private sealed class SettingsHost(Dictionary<string, string> settings, bool registered) : ProgramHost
    {
        /// <summary>
        /// Both overrides return the constructor's values, so each WithHostAsync call chooses its
        /// own settings and registration state.
        /// </summary>
        protected override IDictionary<string, string> Settings => settings;

        protected override bool Registered => registered;
    }
}
