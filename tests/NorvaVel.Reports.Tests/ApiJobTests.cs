/*
 * Drives the program's machine-facing APIs end to end through in-process test hosts shared by
 * every test in the class: ApiHost in default sign-in mode and OktaApiHost, whose Okta settings
 * point at a SignInServer loaded with a small JSON user directory. Helpers build requests the way
 * outside callers do. DesignerLoginAsync encrypts credentials with the host's own
 * IEncryptionService, ServiceLoginAsync posts them in plain form, and KeyClient sets both the
 * remote address and the Basic key header on a TestServer handler. Because host state persists
 * across tests, each test creates users and keys under its own names, and SetUpWarehouse builds
 * the MariaDB table and ODBC profile only on its first call.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MySql.Data.MySqlClient;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Connections;
using NorvaVel.Reports.Core.Models.DefineFields;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Database.Entities;
using Xunit;

namespace NorvaVel.Reports.Tests;

/// <summary>
/// The machine APIs called as a calling program calls them: the designer with
/// credentials encrypted under WRXValue, the management API after its sign-in, and /extapi with an
/// API key as HTTP Basic "name:key" from a given caller address. Okta mode runs against
/// stubs/SignInServer. Reports run on the MariaDB of scripts/mariadb.sh through a Standard ODBC
/// profile on the test DSN WebReportsApi (scripts/odbc.sh, OdbcDsn).
/// </summary>
public class ApiJobTests : IClassFixture<ApiJobTests.ApiHost>, IClassFixture<ApiJobTests.OktaApiHost>
{
    /// <summary>
    /// WRXValue is written into ApiHost's settings and also used by the helpers as the encryption
    /// key, so server and test always share one value. CompanyId is the only entry in
    /// WRXCompanyIDs. OktaPassword is the password of every user in the sign-in server's directory.
    /// </summary>
    private const string WRXValue = "wrx-test-value", CompanyId = "1001", Password = "Passw0rd!x", OktaPassword = "Okta-Pass1";
    /// <summary>
    /// Remote address reported by KeyClient in most tests; it appears in the allowed hosts of the
    /// manager and designer keys.
    /// </summary>
    private static readonly IPAddress Caller = IPAddress.Parse("10.1.2.3");
    /// <summary>
    /// A definition in the designer's marker format: an advanced SQL query over Orders followed by
    /// a finished-report layout. Tests compare what comes back from OpenReport with this exact
    /// string.
    /// </summary>
    private const string Definition = "!!UseAdvancedQuery!!True\n!!AdvancedDetails!!SELECT Id, Region FROM Orders ORDER BY Id\n"
        + "!!StartFinishedReport!!\n<Report Name=\"Orders\" DataMember=\"Details\"><Bands><DetailBand /></Bands></Report>\n!!EndFinishedReport!!\n";

    private readonly ApiHost host;
    private readonly OktaApiHost okta;

    /// <summary>
    /// xUnit builds one instance of each class fixture and passes the same instances to every test
    /// in this class.
    /// </summary>
    public ApiJobTests(ApiHost host, OktaApiHost okta)
    {
        this.host = host;
        this.okta = okta;
    }

    /// <summary>
    /// The designer's sign-in. Okta mode checks the password at Okta, then hands on a token from
    /// Okta's token endpoint (OktaDomain + /oauth2/default/v1/token).
    /// </summary>
    [Fact]
    public async Task TheDesignerSignsInWithEncryptedCredentials()
    {
        // Only the first user holds Publisher, the role the designer sign-in demands.
        await host.CreateUserAsync("designer", Password, "Publisher");
        await host.CreateUserAsync("plain", Password, "User");
        var client = host.Client();
        // 9999 is not listed in WRXCompanyIDs, so the correct password is still refused.
        Assert.Equal("Unauthorized", await DesignerLoginAsync(client, host, "designer", Password, "9999"));
        // The body carries no Password, so model validation fails.
        Assert.Equal("Model Invalid", await (await client.PostAsJsonAsync("/api/VDMAccount/Login", new { UserName = "designer" })).Content.ReadAsStringAsync());
        Assert.Equal("Invalid Username/Password", await DesignerLoginAsync(client, host, "designer", "wrong"));
        Assert.Equal("Missing role: Publisher", await DesignerLoginAsync(client, host, "plain", Password));
        // A successful sign-in opens the session on client that the TestConnection call below
        // depends on.
        Assert.Contains("\"LoginMethod\":\"Default\"", await DesignerLoginAsync(client, host, "designer", Password));
        Assert.Equal("Success", await client.GetStringAsync("/api/VDM/TestConnection"));
        // LoginAD is called with no body, so it fails model validation in the same way.
        Assert.Equal("Model Invalid", await (await client.GetAsync("/api/VDMAccount/LoginAD")).Content.ReadAsStringAsync());
        await client.GetAsync("/api/VDMAccount/Logout");
        // After Logout the same client is refused, which shows access was tied to the session.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/VDM/TestConnection")).StatusCode);

        // Waits until the host's startup sync has created the local user, since the designer
        // sign-in looks that user up.
        await OktaUserAsync("pat.pub@example.com");
        // This user belongs only to the API group, which grants no Publisher role.
        Assert.Equal("Missing role: Publisher", await DesignerLoginAsync(okta.Client(), okta, await OktaUserAsync("ann.api@example.com"), OktaPassword));
        var token = JsonDocument.Parse(await DesignerLoginAsync(okta.Client(), okta, "pat.pub@example.com", OktaPassword)).RootElement;
        Assert.Equal(("Okta", "Bearer"), (token.GetProperty("LoginMethod").GetString(), token.GetProperty("TokenType").GetString()));
        Assert.NotEmpty(token.GetProperty("AccessToken").GetString());
        // The expiry comes back from the token endpoint through the sign-in response.
        Assert.Equal(3600, token.GetProperty("ExpiresIn").GetInt32());
    }

    /// <summary>
    /// The designer back end on the sign-in's session lists reports, saves a definition and lists
    /// the tables of a profile given to the user.
    /// </summary>
    [Fact]
    public async Task TheDesignerBackEndListsReportsAndSavesADefinition()
    {
        // The user's Id is kept so the profile grant and the defined-field value below can point
        // at it.
        var backend = await host.CreateUserAsync("backend", Password, "Publisher");
        var client = host.Client();
        await DesignerLoginAsync(client, host, "backend", Password);

        // Publishing stores the definition under the name and category that the listing checks
        // next.
        Assert.Equal("Success", await (await client.PostAsJsonAsync("/api/VDM/PublishReport", new { viewName = "Designed", viewInfo = Definition, category = "Sales" })).Content.ReadAsStringAsync());
        var reports = await client.GetFromJsonAsync<JsonElement>("/api/VDM/Reports");
        // Result is itself a JSON string, so it is parsed a second time before the items are
        // enumerated.
        Assert.Contains(JsonDocument.Parse(reports.GetProperty("Result").GetString()).RootElement.EnumerateArray(), r => r.GetProperty("Name").GetString() == "Designed" && r.GetProperty("Category").GetString() == "Sales");
        var opened = await (await client.PostAsJsonAsync("/api/VDM/OpenReport", new { viewName = "Designed" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(("Success", Definition), (opened.GetProperty("Message").GetString(), opened.GetProperty("Result").GetString()));
        Assert.Equal("Could not Locate view.", (await (await client.PostAsJsonAsync("/api/VDM/OpenReport", new { viewName = "Missing" })).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("Message").GetString());

        // Gives the id of the Warehouse profile, creating it if no earlier test has.
        var warehouse = SetUpWarehouse();
        using (var scope = host.Host.Services.CreateScope())
        {
            var db = host.Service<WebReportsDatabaseContext>(scope);
            // Grants the profile to this user, so GetSchema below can resolve the Warehouse
            // connection for them.
            db.ConnectionProfilesRoles.Add(new ConnectionProfileRole { ConnectionProfileId = warehouse, UserId = backend.Id });
            // A defined field with a value set for this user only; UserUDF should return it as
            // QueryValue/Value.
            db.DefinedFields.Add(new DefinedField { Name = "Region53", QueryIdentifier = "REGION53", UserDefinedFields = [new UserDefinedField { UserId = backend.Id, Value = "North" }] });
            db.SaveChanges();
        }
        // The designer sends only the user name, encrypted under WRXValue.
        string userName;
        using (var scope = host.Host.Services.CreateScope())
            userName = host.Service<IEncryptionService>(scope).Encrypt("backend", WRXValue);
        // UserUDF finds the user from the encrypted name alone, with no password sent.
        var fields = await (await client.PostAsJsonAsync("/api/VDM/UserUDF", new { UserName = userName })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Contains(fields.EnumerateArray(), f => f.GetProperty("QueryValue").GetString() == "REGION53" && f.GetProperty("Value").GetString() == "North");
        // Asks for the table list of the granted profile; the JSON string in Result should mention
        // the Orders table.
        var schema = await (await client.PostAsJsonAsync("/api/VDM/GetSchema", new { ConnectionName = "Warehouse", TableType = "Tables" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Contains("\"Orders\"", schema.GetProperty("Result").GetString());
    }

    /// <summary>
    /// The management API for users in the API role, after its sign-in. Default mode: the
    /// sign-in's cookie. Okta mode: Okta checks the password and the groups, and the UserToken
    /// returned is bound to the caller's bearer token (one from Okta's token endpoint); the requests
    /// carry both. Adding by invitation needs a tenant licence for the address's domain, which the
    /// licensing stand-in never grants; the Okta sync adds users.
    /// </summary>
    [Fact]
    public async Task TheManagementApiAddsAUserWithTheApiRole()
    {
        // An API-role user for the management sign-in, plus a user without that role for the
        // refusal.
        await host.CreateUserAsync("service", Password, "API");
        await host.CreateUserAsync("nonservice", Password, "User");
        var client = host.Client();
        Assert.Equal("Invalid Username/Password", await ServiceLoginAsync(client, "service", "wrong"));
        Assert.Equal("Missing role: API", await ServiceLoginAsync(client, "nonservice", Password));
        Assert.Contains("\"LoginMethod\":\"Default\"", await ServiceLoginAsync(client, "service", Password));
        // The invitation for this address is not carried out, and the endpoint reports this as
        // Completed with Errors.
        Assert.Equal("Completed with Errors", await (await client.PostAsJsonAsync("/api/Service/InviteUsers", new[] { new { Email = "robot@example.com", Roles = new[] { "API" }, Connections = Array.Empty<string>() } })).Content.ReadAsStringAsync());
        // Grants API to the user refused above. A fresh client signing in as that user then
        // succeeds, showing the role took effect.
        Assert.Equal("Success", await (await client.PostAsJsonAsync("/api/Service/AssignRolesToUsers", new[] { new { UserName = "nonservice", Roles = new[] { "API" } } })).Content.ReadAsStringAsync());
        Assert.Contains("\"LoginMethod\":\"Default\"", await ServiceLoginAsync(host.Client(), "nonservice", Password));
        // The ServiceOkta routes also accept the default-mode cookie from this client.
        Assert.Contains("API", await client.GetFromJsonAsync<string[]>("/api/ServiceOkta/Roles"));
        SetUpWarehouse();
        // Publishes and assigns in one call: Warehouse profile, User role, Finished Report type.
        Assert.Equal("Success", await (await client.PostAsJsonAsync("/api/ServiceOkta/PublishReport", new { viewName = "Serviced", viewInfo = Definition, conProfiles = "Warehouse", roles = "User", reportTypes = "Finished Report" })).Content.ReadAsStringAsync());
        // An assignment naming a report that was never published is refused with a single combined
        // message.
        Assert.Equal("Error adding Report Assignment: One or more selected reports could not be found.", await (await client.PostAsJsonAsync("/api/Service/AddReportAssignments", new[] { new { Name = "Unpublished", Connections = "Warehouse", Roles = "User", Types = "Finished Report" } })).Content.ReadAsStringAsync());
        // An unknown user among the others is skipped and reported.
        await client.PostAsJsonAsync("/api/Service/AddDefinedFields", new[] { new { Name = "Region54", QueryIdentifier = "REGION54" } });
        var fields = new[] { new { Name = "Region54", Value = "North" } };
        Assert.Equal("Completed with Errors", await (await client.PostAsJsonAsync("/api/Service/SetUsersDefinedFields", new[] { new { UserName = "nonservice", UDFs = fields }, new { UserName = "nobody", UDFs = fields } })).Content.ReadAsStringAsync());
        // An admin session without the API role gets the refusal text inside an array rather than
        // role names.
        var admin = await host.SignedInClientAsync();
        Assert.Equal(["Missing role: API"], await admin.GetFromJsonAsync<string[]>("/api/Service/Roles"));

        // Waits for the API-group directory user to exist locally before signing in as them.
        var ann = await OktaUserAsync("ann.api@example.com");
        var caller = okta.Client();
        // Gets a bearer token straight from the sign-in server's token endpoint over its HTTP
        // address, bypassing the host.
        var issued = await new HttpClient().PostAsync(okta.SignIn.HttpUrl + "/oauth2/default/v1/token", new FormUrlEncodedContent(new Dictionary<string, string> { ["grant_type"] = "client_credentials", ["client_id"] = "caller" }));
        caller.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (await issued.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("access_token").GetString());
        // In Okta mode a wrong password is reported as Incorrect Key.
        Assert.Equal("Incorrect Key", await ServiceLoginAsync(caller, ann, "wrong"));
        var token = JsonDocument.Parse(await ServiceLoginAsync(caller, ann, OktaPassword)).RootElement;
        Assert.Equal("Okta", token.GetProperty("LoginMethod").GetString());
        // From here on every request carries both the bearer token and the UserToken bound to it.
        caller.DefaultRequestHeaders.Add("UserToken", token.GetProperty("UserToken").GetString());
        // Adds a third API-group user by rewriting the directory file. The directory is edited in
        // place by inserting a new entry just after the opening of the users array.
        File.WriteAllText(okta.SignIn.DirectoryFile, File.ReadAllText(okta.SignIn.DirectoryFile).Replace("\"users\": [", "\"users\": [ " + OktaApiHost.User("carl.api@example.com", "WR API") + ","));
        // UpdateUsers set to true runs the sync again, so the new directory user shows up in the
        // returned list.
        Assert.Contains("carl.api@example.com", await (await caller.PostAsJsonAsync("/api/ServiceOkta/GetUsersList", new { UpdateUsers = true })).Content.ReadFromJsonAsync<string[]>());
        using (var scope = okta.Host.Services.CreateScope())
        {
            var users = okta.Service<UserManager<IdentityUser>>(scope);
            // The synced user's only role is API, mapped from the group named in Okta:API.
            Assert.Equal(["API"], await users.GetRolesAsync(await users.FindByNameAsync("carl.api@example.com")));
        }
        // A bearer token different from the one the UserToken was bound to makes the same request
        // unauthorized.
        caller.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "another-access-token-0123456789");
        Assert.Equal(HttpStatusCode.Unauthorized, (await caller.GetAsync("/api/ServiceOkta/Roles")).StatusCode);
    }

    /// <summary>An API key queues a report and fetches its result; permissions and allowed hosts refuse.</summary>
    [Fact]
    public async Task AnApiKeyQueuesAReportAndFetchesItsResult()
    {
        SetUpWarehouse();
        // Manager key: every permission, and only the two listed addresses allowed, Caller being
        // one of them.
        AddKey("manager", "key-manager", ApiKeyType.Management, ApiKeyPermission.All, "127.0.0.1;10.1.2.3", null);
        // The wildcard host allows any address, but the permission mask allows only queueing.
        AddKey("queue-only", "key-queue", ApiKeyType.Management, ApiKeyPermission.ReportsQueue, "*", null);
        await host.CreateUserAsync("reader", Password, "User");
        // A signed-in browser session for reader, used to download the file the queued report
        // produces.
        var browser = await host.SignedInClientAsync("reader", Password);
        var api = KeyClient("manager", "key-manager", Caller);

        Assert.Equal("Success", await (await api.PostAsJsonAsync("/extapi/APIWebReport/PublishReport", new { viewName = "Orders", viewInfo = Definition, conProfiles = "Warehouse", roles = "User", reportTypes = "Finished Report" })).Content.ReadAsStringAsync());
        Assert.Equal("Error adding report assignment: One or more selected reports could not be found.", await (await api.PostAsJsonAsync("/extapi/APIWebReport/AddReportAssignments", new[] { new { Name = "Unpublished", Connections = "Warehouse", Roles = "User", Types = "Finished Report" } })).Content.ReadAsStringAsync());
        // Queueing for a user that does not exist is refused before any report runs.
        Assert.Equal("Invalid User Provided", await (await api.PostAsJsonAsync("/extapi/APIWebReport/QueueReport", new { User = "nobody", Report = "Orders", Connection = "Warehouse", Type = "Finished Report" })).Content.ReadAsStringAsync());
        // Queues the report for reader with a download in comma-separated form.
        Assert.Equal("Success", await (await api.PostAsJsonAsync("/extapi/APIWebReport/QueueReport", new { User = "reader", Report = "Orders", Connection = "Warehouse", Type = "Finished Report", Download = true, ExportType = ".CSV(comma)" })).Content.ReadAsStringAsync());
        // A result is listed as soon as its row is saved, before its file is written (DataStoragesService.SaveForDownload).
        JsonElement result = default;
        string file = null;
        // Polls every 250 ms for up to 60 s and ends only once the file has been fetched.
        for (var deadline = DateTime.UtcNow.AddSeconds(60); file == null; await Task.Delay(250))
        {
            // Fails the test when the deadline passes without a downloaded file.
            Assert.True(DateTime.UtcNow < deadline);
            var completed = await (await api.PostAsJsonAsync("/extapi/APIWebReport/CompletedReports", new { UserName = "reader" })).Content.ReadFromJsonAsync<JsonElement>();
            if (completed.GetArrayLength() == 0)
                continue;
            // Exactly one completed report is expected for reader at this point.
            result = Assert.Single(completed.EnumerateArray());
            // Fetches the URL's path through reader's session. A NullReferenceException here
            // leaves file null, so the loop asks again.
            try { file = await browser.GetStringAsync(new Uri(result.GetProperty("URL").GetString()).PathAndQuery); }
            catch (NullReferenceException) { }
        }
        // The export type comes back as ".CSV", without the "(comma)" part of the queued value.
        Assert.Equal(("Orders", "Warehouse", ".CSV", true), (result.GetProperty("Name").GetString(), result.GetProperty("ConnectionProfile").GetString(), result.GetProperty("ExportType").GetString(), result.GetProperty("IsDownloadable").GetBoolean()));
        // Both rows inserted by SetUpWarehouse should appear in the downloaded file.
        Assert.Contains("North", file);
        Assert.Contains("South", file);

        // The queue-only key passes the host check but lacks the View Logs permission, so it gets
        // 403 with this text.
        var refused = await KeyClient("queue-only", "key-queue", Caller).PostAsJsonAsync("/extapi/APIWebReport/GetLogs", new { });
        Assert.Equal((HttpStatusCode.Forbidden, "This API key lacks the \"View Logs\" permission."), (refused.StatusCode, await refused.Content.ReadAsStringAsync()));
        // The correct key from an address not in its allowed hosts is refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await KeyClient("manager", "key-manager", IPAddress.Parse("10.9.9.9")).GetAsync("/extapi/APIWebReport/Connections")).StatusCode);
        // A wrong key gives 401 instead, meaning authentication failed rather than authorisation.
        Assert.Equal(HttpStatusCode.Unauthorized, (await KeyClient("manager", "wrong-key", Caller).GetAsync("/extapi/APIWebReport/Connections")).StatusCode);
        // Warehouse is the only profile on this host.
        Assert.Equal(["Warehouse"], await api.GetFromJsonAsync<string[]>("/extapi/APIWebReport/Connections"));
    }

    /// <summary>A Report Designer key acts as its Publisher user; other keys and hosts are refused.</summary>
    [Fact]
    public async Task ADesignerKeyListsReportsAndSavesADefinition()
    {
        var publisher = await host.CreateUserAsync("keypublisher", Password, "Publisher");
        // A Report Designer key bound to the publisher's Id, allowed only from Caller.
        AddKey("designer-key", "key-designer", ApiKeyType.ReportDesigner, ApiKeyPermission.All, "10.1.2.3", publisher.Id);
        AddKey("management-key", "key-management", ApiKeyType.Management, ApiKeyPermission.All, "*", null);
        var api = KeyClient("designer-key", "key-designer", Caller);

        // A publish made with the key is stored with its description, as the listing shows next.
        Assert.Equal("Success", await (await api.PostAsJsonAsync("/extapi/VDMAPIWebReports/PublishReport", new { viewName = "KeyDesigned", viewInfo = Definition, description = "by key" })).Content.ReadAsStringAsync());
        var reports = await api.GetFromJsonAsync<JsonElement>("/extapi/VDMAPIWebReports/Reports");
        Assert.Contains(JsonDocument.Parse(reports.GetProperty("Result").GetString()).RootElement.EnumerateArray(), r => r.GetProperty("Name").GetString() == "KeyDesigned" && r.GetProperty("Description").GetString() == "by key");
        Assert.Equal(Definition, (await (await api.PostAsJsonAsync("/extapi/VDMAPIWebReports/OpenReport", new { viewName = "KeyDesigned" })).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("Result").GetString());
        var completed = await (await api.PostAsJsonAsync("/extapi/VDMAPIWebReports/CompletedReports", new { })).Content.ReadFromJsonAsync<JsonElement>();
        // The key's user has queued nothing, so Result holds an empty JSON array.
        Assert.Equal(("Success", 0), (completed.GetProperty("Message").GetString(), JsonDocument.Parse(completed.GetProperty("Result").GetString()).RootElement.GetArrayLength()));

        // A Management key is refused on the designer key routes even though it has every
        // permission.
        Assert.Equal(HttpStatusCode.Forbidden, (await KeyClient("management-key", "key-management", Caller).GetAsync("/extapi/VDMAPIWebReports/Reports")).StatusCode);
        // The designer key called from loopback, which is not in its allowed hosts, is refused.
        Assert.Equal(HttpStatusCode.Forbidden, (await KeyClient("designer-key", "key-designer", IPAddress.Loopback).GetAsync("/extapi/VDMAPIWebReports/Reports")).StatusCode);
    }

    /// <summary>The designer's sign-in: user name and "password + split + company id", each encrypted under WRXValue.</summary>
    private static async Task<string> DesignerLoginAsync(HttpClient client, ProgramHost programHost, string user, string password, string company = CompanyId)
    {
        // Takes the encryption service from the given host, so the Okta host is signed in with its
        // own service.
        using var scope = programHost.Host.Services.CreateScope();
        var encryption = programHost.Service<IEncryptionService>(scope);
        // The password, split marker and company id are joined and encrypted as one value, and the
        // user name is encrypted on its own.
        var login = new { UserName = encryption.Encrypt(user, WRXValue), Password = encryption.Encrypt(password + "N0rthw!ndSplITSTRING" + company, WRXValue) };
        return await (await client.PostAsJsonAsync("/api/VDMAccount/Login", login)).Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Returns the response body as text: either the refusal message or the token JSON.
    /// </summary>
    private static async Task<string> ServiceLoginAsync(HttpClient client, string user, string password) =>
        await (await client.PostAsJsonAsync("/api/ServiceOktaAccount/Login", new { UserName = user, Password = password })).Content.ReadAsStringAsync();

    /// <summary>The local user the Okta host's startup sync makes from a directory user.</summary>
    private async Task<string> OktaUserAsync(string login)
    {
        // Polls every 200 ms for up to 30 s, opening a new scope on each pass for the lookup.
        for (var deadline = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(200))
        {
            using var scope = okta.Host.Services.CreateScope();
            if (await okta.Service<UserManager<IdentityUser>>(scope).FindByNameAsync(login) != null)
                return login;
            // On timeout the assertion message names the login that never appeared.
            Assert.True(DateTime.UtcNow < deadline, login);
        }
    }

    private void AddKey(string name, string key, ApiKeyType type, ApiKeyPermission permissions, string allowedHosts, string userId)
    {
        using var scope = host.Host.Services.CreateScope();
        // Keys are always added to the default-mode host, the host KeyClient targets.
        host.Service<IAPIKeysService>(scope).Add(new APIKeysViewModel { Name = name, Key = key, KeyType = type, PermissionMask = permissions, AllowedHosts = allowedHosts, UserID = userId });
    }

    /// <summary>A client calling from the given address with the key as HTTP Basic credentials.</summary>
    private HttpClient KeyClient(string name, string key, IPAddress address)
    {
        // The handler callback sets the remote address on every request so the allowed-host checks
        // see that address. BaseAddress lets the tests use relative paths.
        var client = new HttpClient(host.Host.GetTestServer().CreateHandler(context => context.Connection.RemoteIpAddress = address)) { BaseAddress = new Uri("http://localhost") };
        // Basic credentials are "name:key" in UTF-8, then base64. For example
        // "manager:key-manager" is encoded as a whole.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(name + ":" + key)));
        return client;
    }

    /// <summary>
    /// An Orders table in the database of the DSN WebReportsApi and the Standard ODBC profile "Warehouse"
    /// on it, made once per host; the profile's id.
    /// </summary>
    private int SetUpWarehouse()
    {
        // Only the default-mode host is set up. A profile already named Warehouse makes this
        // return its id with no database work.
        using var scope = host.Host.Services.CreateScope();
        var profiles = host.Service<WebReportsDatabaseContext>(scope).ConnectionProfiles;
        if (profiles.FirstOrDefault(p => p.ProfileName == "Warehouse") is { } made)
            return made.ConnectionProfileId;
        // Reads the server, database name and credentials behind the DSN.
        var database = OdbcDsn.Database("WebReportsApi");
        // Connects with no database selected, because the script below drops and recreates that
        // database.
        using (var mysql = new MySqlConnection(new MySqlConnectionStringBuilder(database.ConnectionString) { Database = "" }.ConnectionString))
        {
            mysql.Open();
            // Rebuilds the database with rows (1, North) and (2, South); the queued-report test
            // looks for both regions.
            new MySqlCommand($"DROP DATABASE IF EXISTS {database.Database}; CREATE DATABASE {database.Database}; USE {database.Database}; CREATE TABLE Orders (Id int, Region varchar(20)); INSERT INTO Orders VALUES (1, 'North'), (2, 'South');", mysql).ExecuteNonQuery();
        }
        // Registers the profile on the DSN using the same credentials as the database connection
        // above.
        host.Service<IConnectionProfileService>(scope).AddConnectionProfiles(new ConnectionProfileViewModel
        {
            ProfileName = "Warehouse", ConnectionType = "Standard ODBC", DSN = "WebReportsApi", UserName = database.UserID, Password = database.Password
        });
        // Looks the profile up again to read the id assigned when it was saved.
        return profiles.Single(p => p.ProfileName == "Warehouse").ConnectionProfileId;
    }

    /// <summary>The program's host with the designer's encryption value and company allow-list.</summary>
    public class ApiHost : ProgramHost
    {
        /// <summary>
        /// Only the designer settings are set here; every other setting comes from ProgramHost.
        /// </summary>
        protected override IDictionary<string, string> Settings => new Dictionary<string, string>
        {
            ["WRXValue"] = WRXValue,
            ["WRXCompanyIDs"] = CompanyId
        };
    }

    /// <summary>The same in Okta mode, against the sign-in stand-in: ann in the API group, pat in the Publisher group.</summary>
    public class OktaApiHost : ApiHost, IDisposable
    {
        /// <summary>
        /// Two directory users, one in each group the application lists; the groups line up with
        /// Okta:API and Okta:Publisher below.
        /// </summary>
        public SignInServer SignIn { get; } = new("{ \"users\": [ " + User("ann.api@example.com", "WR API") + ", " + User("pat.pub@example.com", "WR Publishers")
            + " ], \"applications\": [ { \"name\": \"NorvaVel Reports\", \"groups\": [ \"WR API\", \"WR Publishers\" ] } ] }");

        public static string User(string login, string group) =>
            $"{{ \"id\": \"{login}\", \"login\": \"{login}\", \"email\": \"{login}\", \"status\": \"ACTIVE\", \"password\": \"{OktaPassword}\", \"groups\": [ \"{group}\" ] }}";

        /// <summary>
        /// Copies the base settings and adds the Okta ones, so WRXValue and the company allow-list
        /// still apply in Okta mode.
        /// </summary>
        protected override IDictionary<string, string> Settings => new Dictionary<string, string>(base.Settings)
        {
            ["Authentication:Method"] = "Okta",
            ["Okta:OktaDomain"] = SignIn.HttpsUrl,
            ["Okta:OktaApp"] = "NorvaVel Reports",
            ["Okta:ClientId"] = "test-client",
            ["Okta:API"] = "WR API",
            ["Okta:Publisher"] = "WR Publishers"
        };

        public void Dispose()
        {
            // Stops the sign-in server together with the fixture.
            SignIn.Dispose();
        }
    }
}
