// Stand-in for the sign-in services the program signs users in with: Okta (its authorization server
// "default" and the Okta API calls of the Okta SDK stand-ins), ID.me (Authentication:Method CAIA) and
// an OpenID Connect provider (OIDC). They are not rebuilt: a plain sign-in form checks the users and
// passwords of a local directory file, and the tokens are signed here. Directory names the file
// (default directory.example.json under the content root), re-read on every request: { "users": [ { "id",
// "login", "email", "firstName", "lastName", "status", "password", "groups": ["group name", …] } ],
// "applications": [ { "name", "groups": ["group name", …] } ] }. A group's and an application's id is
// its name; an application's users are the users in its groups. Searches (q) match on "starts with",
// ignoring case. Listens on --urls, else http://127.0.0.1:5105.
// Under /oauth2/default:
// - .well-known/openid-configuration: the issuer (the address asked) and the endpoints. Pages a browser
//   opens (authorize, logout) are named at the server's http address, so that no browser meets the
//   self-signed certificate of its https address, over which the OpenID Connect handler reads this
//   document and the keys;
// - v1/authorize: the sign-in form (UserName, Password). An ACTIVE user with that password goes back to
//   redirect_uri with a code and the state, in the query or, for response_mode=form_post, as a form;
// - v1/token: a code, once, for the client and redirect_uri it was given to, gives an ID token (for
//   the client, with the nonce) and an access token, each RS256-signed with a key made at start and
//   carrying the user's claims: sub (the user's id), email, email_verified, name, preferred_username
//   (login), given_name, family_name, groups. client_credentials gives an access token for the client
//   (HTTP Basic or client_id); client secrets are not checked, none is kept;
// - v1/keys: that key; v1/userinfo: the claims of the access token's user, read afresh;
//   v1/logout: nothing to end (no session is kept), back to post_logout_redirect_uri or a page saying so.
// Under /api/v1, for the Okta SDK stand-ins: users?q= (first name, last name or email), users/{id},
// users/{id}/groups, apps?q= (name), apps/{id}/groups?q= (group name), apps/{id}/users?q=, and
// authn: login and password give SUCCESS (or the status of a user who is not ACTIVE) and the user's
// id; an unknown login or a wrong password gets 401.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

var builder = WebApplication.CreateBuilder(args);
var directoryFile = Path.Combine(builder.Environment.ContentRootPath, builder.Configuration["Directory"] ?? "directory.example.json");
var app = builder.Build();
var key = new RsaSecurityKey(RSA.Create(2048)) { KeyId = Guid.NewGuid().ToString("N") };
var handler = new JsonWebTokenHandler();
var codes = new ConcurrentDictionary<string, Grant>();

SignInDirectory Load() => JsonSerializer.Deserialize<SignInDirectory>(File.ReadAllText(directoryFile), JsonSerializerOptions.Web);
string Issuer(HttpRequest request) => $"{request.Scheme}://{request.Host}/oauth2/default";
string BrowserIssuer(HttpRequest request) => (app.Urls.FirstOrDefault(url => url.StartsWith("http://")) is { } http ? http + "/oauth2/default" : Issuer(request));
string Sign(string issuer, string audience, Dictionary<string, object> claims) => handler.CreateToken(new SecurityTokenDescriptor
{
    Issuer = issuer,
    Audience = audience,
    Expires = DateTime.UtcNow.AddHours(1),
    Claims = claims.Where(claim => claim.Value != null).ToDictionary(),
    SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.RsaSha256)
});
IResult Page(string title, string body) => Results.Content(
    $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><link rel=\"icon\" href=\"data:,\"><title>{title}</title></head><body><h1>{title}</h1>{body}</body></html>", "text/html; charset=utf-8");

app.MapGet("/oauth2/default/.well-known/openid-configuration", (HttpRequest request) => new
{
    issuer = Issuer(request),
    authorization_endpoint = BrowserIssuer(request) + "/v1/authorize",
    token_endpoint = Issuer(request) + "/v1/token",
    userinfo_endpoint = Issuer(request) + "/v1/userinfo",
    jwks_uri = Issuer(request) + "/v1/keys",
    end_session_endpoint = BrowserIssuer(request) + "/v1/logout",
    response_types_supported = new[] { "code" },
    response_modes_supported = new[] { "query", "form_post" },
    grant_types_supported = new[] { "authorization_code", "client_credentials" },
    subject_types_supported = new[] { "public" },
    id_token_signing_alg_values_supported = new[] { SecurityAlgorithms.RsaSha256 },
    scopes_supported = new[] { "openid", "profile", "email", "groups" }
});

app.MapMethods("/oauth2/default/v1/authorize", ["GET", "POST"], async (HttpRequest request) =>
{
    var query = request.Query;
    string message = "";
    if (HttpMethods.IsPost(request.Method))
    {
        var form = await request.ReadFormAsync();
        var user = Load().Users.FirstOrDefault(u => string.Equals(u.Login, form["UserName"], StringComparison.OrdinalIgnoreCase) && u.Password == form["Password"] && u.Status == "ACTIVE");
        if (user != null)
        {
            var code = Guid.NewGuid().ToString("N");
            codes[code] = new Grant(user.Id, query["client_id"], query["redirect_uri"], query["nonce"], query["scope"]);
            var answer = new Dictionary<string, string> { ["code"] = code, ["state"] = query["state"] };
            if (query["response_mode"] != "form_post")
                return Results.Redirect(QueryHelpers.AddQueryString(query["redirect_uri"], answer));
            var fields = string.Concat(answer.Select(field => $"<input type=\"hidden\" name=\"{field.Key}\" value=\"{WebUtility.HtmlEncode(field.Value)}\">"));
            return Page("Signing in", $"<form method=\"post\" action=\"{WebUtility.HtmlEncode(query["redirect_uri"])}\">{fields}<button type=\"submit\">Continue</button></form><script>document.forms[0].submit()</script>");
        }
        message = "<p>Sign-in failed: unknown user name, wrong password, or an account that is not active.</p>";
    }
    return Page("Sign in", message + "<form method=\"post\"><p><label>User name <input name=\"UserName\" autofocus></label></p>"
        + "<p><label>Password <input name=\"Password\" type=\"password\"></label></p><button type=\"submit\">Sign in</button></form>");
});

app.MapPost("/oauth2/default/v1/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var basic = AuthenticationHeaderValue.TryParse(request.Headers.Authorization, out var header) && header.Scheme == "Basic"
        ? Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter ?? "")).Split(':')[0] : null;
    string clientId = form["client_id"].FirstOrDefault() ?? basic, scope = form["scope"];
    if (form["grant_type"] == "client_credentials" && !string.IsNullOrEmpty(clientId))
        return Results.Json(new { token_type = "Bearer", expires_in = 3600, scope, access_token = Sign(Issuer(request), "api://default", new() { ["sub"] = clientId, ["cid"] = clientId, ["scp"] = scope?.Split(' ') }) });
    Grant grant = null;
    var user = form["grant_type"] == "authorization_code" && codes.TryRemove(form["code"].ToString(), out grant) && grant.ClientId == clientId && grant.RedirectUri == form["redirect_uri"]
        ? Load().Users.FirstOrDefault(u => u.Id == grant.UserId) : null;
    if (user == null)
        return Results.Json(new { error = "invalid_grant", error_description = "No sign-in gave this code to this client and redirect_uri." }, statusCode: 400);
    return Results.Json(new
    {
        token_type = "Bearer",
        expires_in = 3600,
        scope = grant.Scope,
        access_token = Sign(Issuer(request), "api://default", new(user.Claims()) { ["cid"] = clientId, ["scp"] = grant.Scope?.Split(' ') }),
        id_token = Sign(Issuer(request), clientId, new(user.Claims()) { ["nonce"] = grant.Nonce })
    });
});

app.MapGet("/oauth2/default/v1/keys", () =>
{
    var parameters = key.Rsa.ExportParameters(false);
    return new { keys = new[] { new { kty = "RSA", use = "sig", alg = SecurityAlgorithms.RsaSha256, kid = key.KeyId, n = Base64UrlEncoder.Encode(parameters.Modulus), e = Base64UrlEncoder.Encode(parameters.Exponent) } } };
});

app.MapMethods("/oauth2/default/v1/userinfo", ["GET", "POST"], async (HttpRequest request) =>
{
    var result = await handler.ValidateTokenAsync(request.Headers.Authorization.ToString().Replace("Bearer ", ""),
        new TokenValidationParameters { IssuerSigningKey = key, ValidateIssuer = false, ValidateAudience = false });
    var user = result.IsValid ? Load().Users.FirstOrDefault(u => u.Id == (string)result.Claims["sub"]) : null;
    return user == null ? Results.Json(new { error = "invalid_token" }, statusCode: 401) : Results.Json(user.Claims());
});

app.MapGet("/oauth2/default/v1/logout", (HttpRequest request) => string.IsNullOrEmpty(request.Query["post_logout_redirect_uri"])
    ? Page("Signed out", "<p>You are signed out.</p>")
    : Results.Redirect(QueryHelpers.AddQueryString(request.Query["post_logout_redirect_uri"], new Dictionary<string, string> { ["state"] = request.Query["state"] })));

app.MapGet("/api/v1/users", (string q = null) => Load().Users.Where(u => Matches(q, u.FirstName, u.LastName, u.Email)).Select(u => u.Json()));
app.MapGet("/api/v1/users/{id}", (string id) => Load().Users.FirstOrDefault(u => u.Id == id) is { } user ? Results.Json(user.Json()) : Results.NotFound());
app.MapGet("/api/v1/users/{id}/groups", (string id) => Load().Users.First(u => u.Id == id).Groups.Select(g => new { id = g, profile = new { name = g } }));
app.MapGet("/api/v1/apps", (string q = null) => Load().Applications.Where(a => Matches(q, a.Name)).Select(a => new { id = a.Name, label = a.Name }));
app.MapGet("/api/v1/apps/{id}/groups", (string id, string q = null) => Load().Applications.First(a => a.Name == id).Groups.Where(g => Matches(q, g)).Select(g => new { id = g }));
app.MapGet("/api/v1/apps/{id}/users", (string id, string q = null) =>
{
    var directory = Load();
    var groups = directory.Applications.First(a => a.Name == id).Groups;
    return directory.Users.Where(u => u.Groups.Intersect(groups).Any() && Matches(q, u.FirstName, u.LastName, u.Email)).Select(u => u.Json());
});
app.MapPost("/api/v1/authn", (Credentials credentials) =>
    Load().Users.FirstOrDefault(u => string.Equals(u.Login, credentials.Username, StringComparison.OrdinalIgnoreCase) && u.Password == credentials.Password) is { } user
        ? Results.Json(new { status = user.Status == "ACTIVE" ? "SUCCESS" : user.Status, _embedded = new { user = new { id = user.Id } } })
        : Results.Json(new { errorSummary = "Authentication failed" }, statusCode: 401));

app.Run(app.Configuration["urls"] == null ? "http://127.0.0.1:5105" : null);

static bool Matches(string q, params string[] values) => q == null || values.Any(v => v != null && v.StartsWith(q, StringComparison.OrdinalIgnoreCase));

sealed record Grant(string UserId, string ClientId, string RedirectUri, string Nonce, string Scope);

sealed record Credentials(string Username, string Password);

sealed record SignInDirectory(List<DirectoryUser> Users, List<DirectoryApplication> Applications)
{
    public List<DirectoryUser> Users { get; init; } = Users ?? [];

    public List<DirectoryApplication> Applications { get; init; } = Applications ?? [];
}

sealed record DirectoryApplication(string Name, List<string> Groups);

sealed record DirectoryUser(string Id, string Login, string Email, string FirstName, string LastName, string Status, string Password, List<string> Groups)
{
    public List<string> Groups { get; init; } = Groups ?? [];

    public Dictionary<string, object> Claims() => new()
    {
        ["sub"] = Id,
        ["email"] = Email,
        ["email_verified"] = Email != null,
        ["name"] = $"{FirstName} {LastName}".Trim(),
        ["preferred_username"] = Login,
        ["given_name"] = FirstName,
        ["family_name"] = LastName,
        ["groups"] = Groups
    };

    public object Json() => new { id = Id, status = Status, profile = new { login = Login, email = Email, firstName = FirstName, lastName = LastName } };
}
