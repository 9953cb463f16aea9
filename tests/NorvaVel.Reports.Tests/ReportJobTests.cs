/*
 * Tests report features end to end against the program's host. ReportJobHost builds on
 * ProgramHost: it starts the AI process, creates a Sales table in a separate MySQL database, adds
 * two connection profiles and one report assigned to the User role, and adds two users.
 * ReportJobTests shares one such host across all its facts and drives it over HTTP as signed-in
 * users, posting the same form fields a parameter page sends (Run). Queued, exported and scheduled
 * results are awaited by polling the completed list and the DataStorages table, so those facts
 * depend on background work finishing within their deadlines.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MySql.Data.MySqlClient;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Connections;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Database.Entities;
using NorvaVel.Reports.Web.Utilities;
using Xunit;

namespace NorvaVel.Reports.Tests;

/// <summary>
/// The program's host with a Sales table in the database of the DSN WebReportsJobs, reached through two Standard
/// ODBC profiles on that DSN: Warehouse with the database credentials and Personal, private, where
/// each user gives their own. The report "Sales" (an advanced query with a required Region, a
/// dynamic list that its enable expression turns off and a parameter shown only for North; a
/// finished report layout in the DevExpress stand-in's form; a dashboard over Details) is assigned
/// to the role User on both for all four output types. Users: reporter (User, Queue, Beltalor
/// Analysis), outsider (Publisher only).
/// stubs/AiServer runs as a child process for the viewer chat.
/// </summary>
public class ReportJobHost : ProgramHost, IAsyncLifetime
{
    /// <summary>
    /// Connection settings for the DSN's database. The Warehouse profile takes its user and
    /// password, and Sql uses it to create and drop the database.
    /// </summary>
    internal static readonly MySqlConnectionStringBuilder JobsDatabase = OdbcDsn.Database("WebReportsJobs");
    public const string Report = "Sales", Password = "Reports@0001";
    /// <summary>
    /// Random per host and stored on the report row; Run posts it as reportQuery.ViewId.
    /// </summary>
    public string ViewId { get; } = Guid.NewGuid().ToString();
    /// <summary>
    /// Profile ids, read back after the profiles are added in InitializeAsync. Run uses Warehouse
    /// unless a profile is given.
    /// </summary>
    public int Warehouse { get; private set; }
    public int Personal { get; private set; }
    /// <summary>
    /// The port is chosen when the fixture is constructed, before InitializeAsync starts the AI
    /// process on it and before the base class reads Settings, so both sides use the same address.
    /// </summary>
    private readonly int aiPort = StandIn.FreePort();
    private Process aiServer;

    /// <summary>
    /// Points the program's AI client at the local process. It is the only extra setting, so the
    /// base defaults and registration values stay as they are.
    /// </summary>
    protected override IDictionary<string, string> Settings => new Dictionary<string, string> { ["OpenAI:BaseUrl"] = $"http://127.0.0.1:{aiPort}" };

    /// <summary>
    /// Hides the base method. Because the class lists IAsyncLifetime again, xUnit calls this
    /// method, and it calls the base explicitly. The AI process starts first so it is listening by
    /// the time the host starts.
    /// </summary>
    public new async Task InitializeAsync()
    {
        aiServer = StandIn.Start("AiServer", [], "--urls", $"http://127.0.0.1:{aiPort}", "--ApiKey", "local-key");
        await base.InitializeAsync();
        using var scope = Host.Services.CreateScope();
        // DROP DATABASE IF EXISTS clears any database left by an earlier run. The rows are North
        // with ids 1 and 3 (amounts 10 and 30) and South with id 2 (amount 20). The facts expect
        // North to give ids 1 and 3 and an Amount of 30.
        Sql($"DROP DATABASE IF EXISTS {JobsDatabase.Database}; CREATE DATABASE {JobsDatabase.Database}; USE {JobsDatabase.Database}; CREATE TABLE Sales (Id int, Region varchar(20), Amount int);"
            + "INSERT INTO Sales VALUES (1, 'North', 10), (2, 'South', 20), (3, 'North', 30);");

        var profiles = Service<IConnectionProfileService>(scope);
        // Warehouse stores the database's own user and password. Personal is private and stores
        // none, so each user must save credentials before running on it.
        profiles.AddConnectionProfiles(new ConnectionProfileViewModel { ProfileName = "Warehouse", ConnectionType = "Standard ODBC", DSN = "WebReportsJobs", UserName = JobsDatabase.UserID, Password = JobsDatabase.Password });
        profiles.AddConnectionProfiles(new ConnectionProfileViewModel { ProfileName = "Personal", ConnectionType = "Standard ODBC", DSN = "WebReportsJobs", IsPrivate = true });
        var db = Service<WebReportsDatabaseContext>(scope);
        // The ids are read back by name; Single throws if either profile is missing or duplicated.
        Warehouse = db.ConnectionProfiles.Single(p => p.ProfileName == "Warehouse").ConnectionProfileId;
        Personal = db.ConnectionProfiles.Single(p => p.ProfileName == "Personal").ConnectionProfileId;
        // The definition text is stored as UTF-8 bytes.
        db.Reports.Add(new Report { ViewId = ViewId, Name = Report, Category = "Sales", Description = "Sales by region", Definition = Encoding.UTF8.GetBytes(Definition) });
        db.SaveChanges();
        // Connections are profile ids as strings and Roles is the User role's id, so members of
        // User may run Sales on both profiles in all four output types.
        var assigned = await Service<IAvailableReports>(scope).AddReportAssignment(new ReportItem
        {
            Name = Report,
            Connections = [Warehouse.ToString(), Personal.ToString()],
            Roles = [(await Service<RoleManager<IdentityRole>>(scope).FindByNameAsync("User")).Id],
            Types = ["Detail Grid", "Summary Grid", "Finished Report", "Visualize"]
        });
        // A failed assignment fails the fixture with the service's message.
        Assert.True(assigned.Succeeded, assigned.Message);
        // reporter's roles include User, which the assignment names; outsider's only role,
        // Publisher, is not in it.
        await CreateUserAsync("reporter", Password, "User", "Queue", "Beltalor Analysis");
        await CreateUserAsync("outsider", Password, "Publisher");
    }

    /// <summary>
    /// Tears down in reverse order of setup: the AI process, then the host and its database, then
    /// the jobs database.
    /// </summary>
    public new async Task DisposeAsync()
    {
        StandIn.Stop(aiServer);
        await base.DisposeAsync();
        Sql($"DROP DATABASE {JobsDatabase.Database}");
    }

    private static void Sql(string commands)
    {
        // Connects with no default database, so the DROP and CREATE work whether or not the jobs
        // database exists. The whole batch of statements runs as one command.
        using var mysql = new MySqlConnection(new MySqlConnectionStringBuilder(JobsDatabase.ConnectionString) { Database = "" }.ConnectionString);
        mysql.Open();
        new MySqlCommand(commands, mysql).ExecuteNonQuery();
    }

    /// <summary>
    /// "!!Key!!value" lines as ViewService reads them. A Parameter line's parts: name, type,
    /// dynamic, default, value list, dynamic query, data type, identifier, description, prompt page,
    /// order, enabled, variable filter, suppress SQL, SQL statement, suppress value, required, shown
    /// by parameter, shown for value, dialog type, picker type, date format, time format, default
    /// query, reset on search, dynamic default, enabled by expression.
    /// </summary>
    private const string Definition = """
        !!Version!!10.0.0.0
        !!UseAdvancedQuery!!True
        !!AdvancedDetails!!SELECT Id, Region, Amount FROM Sales WHERE Region = ?Region? ORDER BY Id
        !!Parameter!!?Region?!!Value!!False!!!!!!!!String!!'!!Region!!1!!1!!True!!False!!False!!!!!!True
        !!Parameter!!?Areas?!!IN!!True!!!!!!SELECT DISTINCT Region FROM Sales ORDER BY Region!!String!!'!!Areas!!1!!2!!True!!False!!False!!!!!!False!!!!!!!!!!!!!!!!False!!False!!SELECT 0
        !!Parameter!!?Minimum?!!Value!!False!!!!!!!!Number!!!!Minimum!!2!!3!!True!!False!!False!!!!!!False!!Region!!North
        !!StartFinishedReport!!
        <Report Name="Sales" DataMember="Details"><Bands><DetailBand /></Bands></Report>
        !!EndFinishedReport!!
        !!StartVisualizeData!!
        <Dashboard><Title Text="Sales" /><DataSources><ObjectDataSource Name="Details" ComponentName="Details" /></DataSources></Dashboard>
        !!EndVisualizeData!!
        """;
}

/// <summary>
/// The logs test reads the log rows its host writes. The program's loggers write through the
/// process-wide Log.Logger, which every Startup replaces, so this class runs alone, after the others.
/// </summary>
[CollectionDefinition(nameof(ReportJobTests), DisableParallelization = true)]
public class ReportJobCollection;

/// <summary>
/// Joins the collection defined above, whose DisableParallelization keeps it from running alongside
/// other collections.
/// </summary>
[Collection(nameof(ReportJobTests))]
public class ReportJobTests(ReportJobHost host) : IClassFixture<ReportJobHost>
{
    /// <summary>
    /// Tuples keep field order and allow a key to repeat, which a dictionary would not.
    /// </summary>
    private static async Task<HttpResponseMessage> Post(HttpClient client, string url, params (string Key, string Value)[] fields)
        => await client.PostAsync(url, new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value))));

    /// <summary>
    /// The fields a parameter page posts: report name, ViewId, profile, output type, and the value
    /// of Region under its client id Region_Value_1. That id matches the definition's name, type
    /// and order for ?Region? (Region, Value, 1).
    /// </summary>
    private (string, string)[] Run(string region, string type = "Detail Grid", int? profile = null) =>
    [
        ("reportQuery.Name", ReportJobHost.Report), ("reportQuery.ViewId", host.ViewId), ("reportQuery.ConnectionId", (profile ?? host.Warehouse).ToString()),
        ("reportQuery.Type", type), ("viewParameters[0].ClientId", "Region_Value_1"), ("viewParameters[0].Value", region)
    ];

    /// <summary>
    /// Each call signs in a new client, so tests share no cookies or antiforgery headers.
    /// </summary>
    private Task<ProgramHost.TestClient> Reporter() => host.SignedInClientAsync("reporter", ReportJobHost.Password);

    /// <summary>Runs the report in memory and returns the viewer address Execute answers.</summary>
    private async Task<string> Execute(HttpClient client, string region, string type = "Detail Grid", int? profile = null)
    {
        // Execute answers with the viewer's address as the plain body. A failure status fails the
        // test with that body as its message.
        var response = await Post(client, "/Parameters/Execute", Run(region, type, profile));
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, body);
        return body;
    }

    /// <summary>The user's completed results of the last day, as the completed grid loads them.</summary>
    private static async Task<JsonElement[]> Completed(HttpClient client)
    {
        // The window runs from a day back to a day ahead in local time, formatted as sortable "s"
        // dates. The data array of the response is returned unchanged.
        var response = await Post(client, "/Reports/GetCompletedItems", ("startDate", DateTime.Now.AddDays(-1).ToString("s")), ("endDate", DateTime.Now.AddDays(1).ToString("s")));
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data").EnumerateArray().ToArray();
    }

    /// <summary>
    /// Waits for a result that was not in the list before (told apart by short URL) and whose
    /// output is stored (the row is listed before its output is written).
    /// </summary>
    private async Task<JsonElement> WaitForNew(HttpClient client, JsonElement[] before)
    {
        // Items are told apart by ShortURL. An item not in before is accepted only once its
        // DataStorages row has Output, checked in a fresh scope each time. Polls every 500 ms for
        // up to 100 seconds, then throws TimeoutException.
        var known = before.Select(i => i.GetProperty("ShortURL").GetString()).ToHashSet();
        for (var deadline = DateTime.UtcNow.AddSeconds(100); DateTime.UtcNow < deadline; await Task.Delay(500))
            foreach (var item in await Completed(client))
            {
                var shortUrl = item.GetProperty("ShortURL").GetString();
                using var scope = host.Host.Services.CreateScope();
                if (!known.Contains(shortUrl) && host.Service<WebReportsDatabaseContext>(scope).DataStorages.Any(s => s.ShortURL == shortUrl && s.Data.Output != null))
                    return item;
            }
        throw new TimeoutException("No completed result came.");
    }

    /// <summary>
    /// Query string for a stored result: its escaped Id with an empty roleId. For example, Id 12
    /// gives "storageId=12&amp;roleId=".
    /// </summary>
    private static string Ids(JsonElement item) => "storageId=" + Uri.EscapeDataString(item.GetProperty("Id").GetString()) + "&roleId=";

    [Fact]
    public async Task CatalogueListsAssignedReportsAndRefusesOthers()
    {
        var client = await Reporter();
        Assert.Contains("reportsGridDx", await client.GetStringAsync("/Reports/Index"));
        var items = (await (await Post(client, "/Reports/GetReportItems", ("showRoles", "false"))).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data").EnumerateArray().ToArray();
        // There is one row per profile. The names are sorted before comparing, so the response
        // order does not matter.
        Assert.Equal(["Personal", "Warehouse"], items.Select(i => i.GetProperty("ConnectionName").GetString()).Order());
        // Types are compared in the order returned, which is alphabetical here, though the
        // assignment listed them as Detail, Summary, Finished, Visualize.
        Assert.All(items, i => Assert.Equal(["Detail Grid", "Finished Report", "Summary Grid", "Visualize"], i.GetProperty("Types").EnumerateArray().Select(t => t.GetString())));
        // Take(4) keeps the report, ViewId, profile and type fields and drops the two parameter
        // fields.
        var launch = Run("North").Take(4).Append(("launchAction", "Execute")).ToArray();
        Assert.Equal(HttpStatusCode.OK, (await Post(client, "/Parameters/CheckLaunchPermission", launch)).StatusCode);

        // Rule: a report with no rights for the user's role is refused.
        var outsider = await host.SignedInClientAsync("outsider", ReportJobHost.Password);
        // No assignment names Publisher, so outsider gets an empty catalogue, a 403 with
        // ReportPermissionDenied from the launch check, and 400 from Execute.
        Assert.Empty((await (await Post(outsider, "/Reports/GetReportItems")).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data").EnumerateArray());
        var refused = await Post(outsider, "/Parameters/CheckLaunchPermission", launch);
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Contains("ReportPermissionDenied", await refused.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.BadRequest, (await Post(outsider, "/Parameters/Execute", Run("North"))).StatusCode);
    }

    [Fact]
    public async Task ParameterWizardWithRequiredDependentAndDynamicLists()
    {
        var client = await Reporter();
        var report = new[] { ("reportName", ReportJobHost.Report), ("conID", host.Warehouse.ToString()) };
        // HasParameters answers with the literal text true.
        Assert.Equal("true", await (await Post(client, "/Parameters/HasParameters", report)).Content.ReadAsStringAsync());
        var form = await (await Post(client, "/Parameters/GetParameters", report)).Content.ReadAsStringAsync();
        // Both pages come from the prompt pages in the definition: Region and Areas have page 1,
        // Minimum has page 2.
        Assert.Contains("id=\"page1\"", form);
        Assert.Contains("id=\"page2\"", form);
        Assert.Contains("dxTagBox", form);
        // Rule: a required parameter left empty is refused with its message (the page's validator).
        Assert.Matches(new Regex(@"#Region_Value_1'\)\.dxValidator\(\{ validationGroup: '1', validationRules: \[\{ type: 'required', message: 'Value is required' \}\]"), form);
        // Minimum's required part is False, so no validator is written for Minimum_Value_3.
        Assert.DoesNotMatch(new Regex(@"#Minimum_Value_3'\)\.dxValidator"), form);
        // An enable expression answering 0 hides its parameter.
        Assert.Contains("id=\"Areas_IN_2_Container\" style=\"display:none;\"", form);
        Assert.Contains("downloadTypeDx", await (await Post(client, "/Parameters/GetParametersForDownloads", report)).Content.ReadAsStringAsync());

        // The dependent parameter is shown for North only.
        foreach (var (region, shown) in new[] { ("North", true), ("South", false) })
        {
            // ByParameterCheck gets Region's new value and answers with every parameter and its
            // EnabledByParameter. Minimum is shown by Region for the value North, so the flag is
            // true for North and false for South.
            var dependants = await (await Post(client, "/Parameters/ByParameterCheck", ("parameterValue.ClientId", "Region_Value_1"), ("parameterValue.Value", region),
                ("reportName", ReportJobHost.Report), ("conID", host.Warehouse.ToString()))).Content.ReadFromJsonAsync<JsonElement>();
            Assert.Equal(shown, dependants.EnumerateArray().Single(p => p.GetProperty("ClientId").GetString() == "Minimum_Value_3").GetProperty("EnabledByParameter").GetBoolean());
        }

        // The dynamic list runs its query on the profile.
        var list = await (await Post(client, "/Parameters/GetDynamicParametersData", ("currentParamName", "?Areas?"), ("reportName", ReportJobHost.Report),
            ("connectionId", host.Warehouse.ToString()), ("viewParameters", "[{\"ClientId\":\"Region_Value_1\",\"Value\":\"North\"}]"))).Content.ReadFromJsonAsync<JsonElement>();
        // Areas' query, SELECT DISTINCT Region ... ORDER BY Region, gives North then South from
        // the three rows; the posted Region value plays no part in it.
        Assert.Equal(["North", "South"], list.GetProperty("data").EnumerateArray().Select(v => v.GetProperty("Value").GetString()));
        // A parameter name not in the definition makes the endpoint answer 500.
        Assert.Equal(HttpStatusCode.InternalServerError, (await Post(client, "/Parameters/GetDynamicParametersData", ("currentParamName", "?Nothing?"),
            ("reportName", ReportJobHost.Report), ("connectionId", host.Warehouse.ToString()), ("viewParameters", "[]"))).StatusCode);
    }

    [Fact]
    public async Task RunNowAndViewInEachViewer()
    {
        var client = await Reporter();
        // Detail Grid for North embeds rows 1 and 3 as JSON, so Amount 30 appears and South does
        // not.
        var grid = await client.GetStringAsync(await Execute(client, "North"));
        Assert.Contains("viewerGridDx", grid);
        Assert.Contains("\"Amount\":30", grid);
        Assert.DoesNotContain("South", grid);
        Assert.Contains("viewerGridDx", await client.GetStringAsync(await Execute(client, "South", "Summary Grid")));

        var finished = await client.GetStringAsync(await Execute(client, "North", "Finished Report"));
        // The finished report page embeds the document viewer, and its Invoke address must answer
        // with a PDF.
        var pdf = await client.GetAsync(Regex.Match(finished, "src=\"(/WRv10WebDocumentViewer/Invoke\\?reportId=\\w+)\"").Groups[1].Value);
        Assert.Equal("application/pdf", pdf.Content.Headers.ContentType.MediaType);
        Assert.Contains("viewerChatConfigDx", finished);

        var dashboard = await client.GetStringAsync(await Execute(client, "North", "Visualize"));
        // The data-url attribute is HTML-encoded in the page, so it is decoded before the GET.
        // Details then holds North's ids 1 and 3.
        var data = await client.GetFromJsonAsync<JsonElement>(WebUtility.HtmlDecode(Regex.Match(dashboard, "data-url=\"([^\"]+)\"").Groups[1].Value));
        Assert.Equal([1, 3], data.GetProperty("Details").EnumerateArray().Select(r => r.GetProperty("Id").GetInt32()));

        var url = await Execute(client, "North");
        // MemoryRefresh runs the in-memory result again and redirects to a MemoryReport address.
        var refreshed = await client.GetAsync(url.Replace("MemoryReport", "MemoryRefresh"));
        Assert.StartsWith("/Visualize/MemoryReport/", refreshed.Headers.Location.OriginalString);
        // GetStringAsync would throw on an error status, so outsider's denial must come as a
        // successful page holding the text Permission denied.
        Assert.Contains("Permission denied", await (await host.SignedInClientAsync("outsider", ReportJobHost.Password)).GetStringAsync(url));
        // A value carrying a statement separator and a comment marker is refused with 400.
        var injected = await Post(client, "/Parameters/Execute", Run("North'; DROP TABLE Sales; --"));
        Assert.Equal(HttpStatusCode.BadRequest, injected.StatusCode);
        // A quote in a value stays inside the value; neither an address-shaped value nor a posted
        // dynamic default lets a forbidden keyword pass.
        Assert.DoesNotContain("\"Amount\"", await client.GetStringAsync(await Execute(client, "North's")));
        Assert.Equal(HttpStatusCode.BadRequest, (await Post(client, "/Parameters/Execute", Run("North;@sales.example"))).StatusCode);
        // Both the value and the posted default carry the comment marker, and IsDynamicDefault
        // asks for that default to be used; the request is still refused.
        var postedDefault = Run("North--").Append(("viewParameters[0].IsDynamicDefault", "true")).Append(("viewParameters[0].DefaultValue", "North--")).ToArray();
        Assert.Equal(HttpStatusCode.BadRequest, (await Post(client, "/Parameters/Execute", postedDefault)).StatusCode);
    }

    [Fact]
    public async Task QueuedReportIsStoredAndAnnouncedOverSignalR()
    {
        var client = await Reporter();
        var messages = new List<string>();
        // The hub connection goes through the TestServer, not a network socket.
        await using var hub = new HubConnectionBuilder().WithUrl("http://localhost/hubs/reportCompleted", options =>
        {
            // Over WebSockets, as a browser connects: the hub reads the user from the request.
            options.Transports = HttpTransportType.WebSockets;
            // SkipNegotiation is allowed only with WebSockets as the sole transport. The factory
            // opens the socket through the TestServer and copies the reporter's cookies onto the
            // upgrade request, so the hub sees that signed-in user.
            options.SkipNegotiation = true;
            options.WebSocketFactory = (context, token) =>
            {
                var sockets = host.Host.GetTestServer().CreateWebSocketClient();
                sockets.ConfigureRequest = request => request.Headers.Cookie = client.Cookies.GetCookieHeader(client.BaseAddress);
                return new ValueTask<System.Net.WebSockets.WebSocket>(sockets.ConnectAsync(context.Uri, token));
            };
        }).Build();
        // The handler runs on the connection's threads, so additions are locked; the wait loop
        // below only reads Count.
        hub.On<string>("CompletedAsync", message => { lock (messages) messages.Add(message); });
        await hub.StartAsync();

        var before = await Completed(client);
        // Submit queues the run and answers 202. WaitForNew finds the stored result, which is then
        // viewed as a Detail Grid of South's rows.
        Assert.Equal(HttpStatusCode.Accepted, (await Post(client, "/Parameters/Submit", Run("South"))).StatusCode);
        var stored = await WaitForNew(client, before);
        Assert.Contains("\"Region\":\"South\"", await client.GetStringAsync("/Visualize/Report?" + Ids(stored) + "&type=Detail%20Grid"));
        // Waits up to 10 more seconds for the announcement, polling every 100 ms, in case it has
        // not yet reached the client when the row is seen.
        for (var deadline = DateTime.UtcNow.AddSeconds(10); messages.Count == 0 && DateTime.UtcNow < deadline; await Task.Delay(100)) { }
        Assert.Contains(messages, m => m.StartsWith("Report : Sales finished executing."));

        // Queueing needs the Queue role.
        var outsider = await host.SignedInClientAsync("outsider", ReportJobHost.Password);
        // Without the Queue role, Submit answers with a redirect instead of 202.
        Assert.Equal(HttpStatusCode.Redirect, (await Post(outsider, "/Parameters/Submit", Run("South"))).StatusCode);
    }

    [Fact]
    public async Task ExportFilesHoldTheQueriedRowsAndDownload()
    {
        var client = await Reporter();
        // Keys are the downloadType values posted. Values are the expected start of each file:
        // %PDF, PK for the ZIP-based XLSX and DOCX, < for PRNX, and the CSV header row.
        var magic = new Dictionary<string, string> { [".PDF"] = "%PDF", [".XLSX"] = "PK", [".DOCX"] = "PK", [".PRNX"] = "<", [".CSV(comma)"] = "Id," };
        foreach (var (type, start) in magic)
        {
            var before = await Completed(client);
            Assert.Equal(HttpStatusCode.Accepted, (await Post(client, "/Parameters/Download", [.. Run("North"), ("downloadType", type)])).StatusCode);
            var item = await WaitForNew(client, before);
            var file = await client.GetAsync("/Reports/DownloadReport?" + Ids(item));
            Assert.Equal(HttpStatusCode.OK, file.StatusCode);
            // The file name must end in the type up to any '(', lower-cased, so ".CSV(comma)"
            // gives ".csv". Quotes are trimmed because Content-Disposition may quote the name.
            Assert.EndsWith(type.Split('(')[0].ToLowerInvariant(), file.Content.Headers.ContentDisposition.FileName.Trim('"'));
            var bytes = await file.Content.ReadAsByteArrayAsync();
            Assert.StartsWith(start, Encoding.UTF8.GetString(bytes));
            // Rule: an export's file holds the rows the query returned.
            if (type == ".CSV(comma)")
                Assert.Equal(["Id,Region,Amount", "1,North,10", "3,North,30"], Encoding.UTF8.GetString(bytes).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }
        var outsider = await host.SignedInClientAsync("outsider", ReportJobHost.Password);
        // The first result whose ExportFileType is a string is an export, so queued results are
        // skipped. outsider is redirected to the permission page for its download.
        var exported = (await Completed(client)).First(i => i.GetProperty("ExportFileType").ValueKind == JsonValueKind.String);
        Assert.Equal("/Visualize/PermissionDenied", (await outsider.GetAsync("/Reports/DownloadReport?" + Ids(exported))).Headers.Location.OriginalString);
    }

    [Fact]
    public async Task CompletedResultsShowParametersAndDelete()
    {
        var client = await Reporter();
        Assert.Contains("completedGridDx", await client.GetStringAsync("/Reports/Completed"));
        var before = await Completed(client);
        await Post(client, "/Parameters/Submit", Run("North"));
        var item = await WaitForNew(client, before);
        // ShowParameters lists the values the result ran with, here Region North.
        Assert.Contains("North", await (await Post(client, "/Reports/ShowParameters", ("storageId", item.GetProperty("Id").GetString()), ("roleId", ""))).Content.ReadAsStringAsync());
        // The result is deleted by Id and must then be missing from the list, matched by ShortURL.
        await Post(client, "/Reports/DeleteCompleted", ("keys", item.GetProperty("Id").GetString()));
        Assert.DoesNotContain(await Completed(client), i => i.GetProperty("ShortURL").GetString() == item.GetProperty("ShortURL").GetString());
    }

    [Fact]
    public async Task StoredResultOpensRefreshesAndPreviewsPrnx()
    {
        var client = await Reporter();
        var before = await Completed(client);
        await Post(client, "/Parameters/Submit", Run("North"));
        var stored = await WaitForNew(client, before);
        var viewer = "/Visualize/Report?" + Ids(stored) + "&type=Finished%20Report";
        Assert.Contains("/WRv10WebDocumentViewer/Invoke?reportId=", await client.GetStringAsync(viewer));
        // ReportRefresh runs the stored result again and redirects to a viewer. The redirect
        // address is switched to a Detail Grid, replacing both the encoded and the plain type
        // name, so the data can be checked for Amount 30.
        var refresh = await client.GetAsync(viewer.Replace("/Report?", "/ReportRefresh?"));
        Assert.Equal(HttpStatusCode.Redirect, refresh.StatusCode);
        Assert.Contains("\"Amount\":30", await client.GetStringAsync(refresh.Headers.Location.OriginalString.Replace("Finished%20Report", "Detail%20Grid").Replace("Finished Report", "Detail%20Grid")));
        Assert.Contains("Permission denied", await (await host.SignedInClientAsync("outsider", ReportJobHost.Password)).GetStringAsync(viewer));

        before = await Completed(client);
        await Post(client, "/Parameters/Download", [.. Run("North"), ("downloadType", ".PRNX")]);
        var prnx = await WaitForNew(client, before);
        // The PRNX preview page links the external preview by ShortURL; the page is HTML-decoded
        // before matching. It also embeds a viewer whose Invoke must answer with a PDF.
        var preview = await client.GetStringAsync("/Reports/PreviewReport?" + Ids(prnx));
        Assert.Contains("/VisualizeExternal/PreviewReport/" + prnx.GetProperty("ShortURL").GetString(), WebUtility.HtmlDecode(preview));
        var pdf = await client.GetAsync(Regex.Match(preview, "src=\"(/WRv10WebDocumentViewer/Invoke\\?reportId=\\w+)\"").Groups[1].Value);
        Assert.Equal("application/pdf", pdf.Content.Headers.ContentType.MediaType);
        // The external preview address answers 200 to the reporter's client as well.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/VisualizeExternal/PreviewReport/" + prnx.GetProperty("ShortURL").GetString())).StatusCode);
    }

    [Fact]
    public async Task StoredReportRunsAgain()
    {
        var client = await Reporter();
        JsonElement stored = default;
        // A queued result, and an export stored as ".CSV" whose file is written again.
        foreach (var (url, fields) in new[] { ("/Parameters/Submit", Run("North")), ("/Parameters/Download", [.. Run("North"), ("downloadType", ".CSV(comma)")]) })
        {
            var before = await Completed(client);
            await Post(client, url, fields);
            stored = await WaitForNew(client, before);
            // ReportReExecute redirects to the completed list and runs the result again under the
            // same ShortURL. The inner loop waits up to 30 seconds, polling every 300 ms, for that
            // row's CreationDate to pass the stored one, and fails inside the loop at the
            // deadline.
            var rerun = await client.GetAsync("/Reports/ReportReExecute?" + Ids(stored));
            Assert.Equal("/Reports/Completed", rerun.Headers.Location.OriginalString);
            for (var deadline = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(300))
            {
                var now = (await Completed(client)).Single(i => i.GetProperty("ShortURL").GetString() == stored.GetProperty("ShortURL").GetString());
                if (now.GetProperty("CreationDate").GetDateTime() > stored.GetProperty("CreationDate").GetDateTime())
                    break;
                Assert.True(DateTime.UtcNow < deadline, "The result was not run again.");
            }
        }
        // Re-running needs the Queue role.
        var outsider = await host.SignedInClientAsync("outsider", ReportJobHost.Password);
        // stored is the CSV export from the last pass. The first request checks the redirect
        // status and the second checks where it leads.
        Assert.Equal(HttpStatusCode.Redirect, (await outsider.GetAsync("/Reports/ReportReExecute?" + Ids(stored))).StatusCode);
        Assert.StartsWith("/Home/PermissionDenied", (await outsider.GetAsync("/Reports/ReportReExecute?" + Ids(stored))).Headers.Location.AbsolutePath);
    }

    [Fact]
    public async Task ViewerChatAnswersThroughTheAiService()
    {
        var client = await Reporter();
        var url = await Execute(client, "North", "Finished Report");
        // Execute answers with an address such as /Visualize/MemoryReport/abc, which splits into
        // "", Visualize, MemoryReport and abc; index 3 is the result id.
        var id = url.Split('/')[3];
        var question = new { Id = id, InMemory = true, Type = "Finished Report", ViewerType = "Finished Report", MessageCount = 0, Message = "Which region sells most?" };
        // With no API key stored, the page says chat is not configured and the chat endpoint
        // answers 400 with the full message.
        Assert.Contains("Viewer chat is not configured", await client.GetStringAsync(url));
        var refused = await client.PostAsJsonAsync("/Visualize/ViewerChat", question);
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Equal("Viewer chat is not configured. Add a Beltalor API key in Configuration > Settings.", await refused.Content.ReadAsStringAsync());

        using (var scope = host.Host.Services.CreateScope())
        {
            // Stored encrypted, as the Configuration page stores it; the AI stand-in takes only the key as typed.
            host.Service<IConfigurationService>(scope).UpdateConfiguration("APISettings", new Dictionary<string, string>
            {
                ["Beltalor_APIKey"] = ApiSettingsSecretProtector.Protect("local-key", host.Service<IConfiguration>(scope), host.Service<IAtRestEncryptionService>(scope)), ["Beltalor_model"] = "local-stand-in-gpt", ["Beltalor_ChatModel"] = "local-stand-in-gpt", ["Beltalor_AnalysisModel"] = "local-stand-in-gpt"
            });
        }
        // With the key stored, the same question is answered by the AI process, whose reply
        // contains its fixed phrase.
        var answer = await client.PostAsJsonAsync("/Visualize/ViewerChat", question);
        var body = await answer.Content.ReadAsStringAsync();
        Assert.True(answer.IsSuccessStatusCode, body);
        Assert.Contains("local stand-in for the AI service", JsonDocument.Parse(body).RootElement.GetProperty("Message").GetString());
        // The anonymous type supports with, so only Message changes. An empty message is refused,
        // and outsider gets no 200 for the same question.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/Visualize/ViewerChat", question with { Message = "" })).StatusCode);
        Assert.NotEqual(HttpStatusCode.OK, (await (await host.SignedInClientAsync("outsider", ReportJobHost.Password)).PostAsJsonAsync("/Visualize/ViewerChat", question)).StatusCode);
    }

    [Fact]
    public async Task LaunchFromAnExternalUrl()
    {
        var client = await Reporter();
        // The Parameters value Parameter?Region?=North is URL-escaped. The launch redirects to
        // ExecuteUrlAPI, whose GET runs the report and redirects to an external MemoryReport page
        // holding only North's rows.
        var launch = await client.GetAsync("/api/Visualize?Report=Sales&Connection=Warehouse&Type=Detail%20Grid&Parameters=" + Uri.EscapeDataString("Parameter?Region?=North"));
        Assert.Equal("/Parameters/ExecuteUrlAPI", launch.Headers.Location.OriginalString);
        var executed = await client.GetAsync("/Parameters/ExecuteUrlAPI");
        Assert.StartsWith("/VisualizeExternal/MemoryReport/", executed.Headers.Location.OriginalString);
        var page = await client.GetStringAsync(executed.Headers.Location.OriginalString);
        Assert.Contains("\"Amount\":30", page);
        Assert.DoesNotContain("South", page);
        // A connection name that no profile has redirects to the permission page.
        Assert.Equal("/Visualize/PermissionDenied", (await client.GetAsync("/WebReports/api/Visualize?Report=Sales&Connection=Nowhere&Type=Detail%20Grid")).Headers.Location.OriginalString);
    }

    [Fact]
    public async Task PrivateCredentialsAreSetTestedAndCleared()
    {
        var client = await Reporter();
        Assert.Contains("connectionPrivateGridDx", await client.GetStringAsync("/Reports/PrivateConnections"));
        // The list holds exactly one row, since Personal is the only private profile.
        async Task<JsonElement> Personal() => (await (await Post(client, "/Reports/GetPrivateConnections")).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data").EnumerateArray().Single();
        var row = await Personal();
        Assert.False(row.GetProperty("Exists").GetBoolean());
        var values = (string user, string password) => JsonSerializer.Serialize(new { ConnectionProfileId = host.Personal, ConnectionName = "Personal", UserName = user, Password = password });
        // key is the row Id and values is the JSON the grid posts. A blank password is refused
        // with the required message, and running on Personal without saved credentials answers
        // 400.
        var empty = await Post(client, "/Reports/UpdateConnectionPrivate", ("key", row.GetProperty("Id").ToString()), ("values", values(ReportJobHost.JobsDatabase.UserID, "")));
        Assert.Equal("User Name and Password are required!", await empty.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.BadRequest, (await Post(client, "/Parameters/Execute", Run("North", profile: host.Personal))).StatusCode);

        // Once the database's credentials are saved, the row exists, the connection test passes
        // and a run on Personal returns North's data.
        Assert.Equal(HttpStatusCode.OK, (await Post(client, "/Reports/UpdateConnectionPrivate", ("key", row.GetProperty("Id").ToString()), ("values", values(ReportJobHost.JobsDatabase.UserID, ReportJobHost.JobsDatabase.Password)))).StatusCode);
        row = await Personal();
        Assert.True(row.GetProperty("Exists").GetBoolean());
        Assert.Equal(HttpStatusCode.OK, (await Post(client, "/Reports/TestConnectionPrivate", ("ConnectionName", "Personal"))).StatusCode);
        Assert.Contains("\"Amount\":30", await client.GetStringAsync(await Execute(client, "North", profile: host.Personal)));

        // Another user's delete leaves the credentials in place; the owner's removes them.
        await Post(await host.SignedInClientAsync("outsider", ReportJobHost.Password), "/Reports/DeleteConnectionPrivate", ("key", row.GetProperty("Id").ToString()));
        Assert.True((await Personal()).GetProperty("Exists").GetBoolean());
        await Post(client, "/Reports/DeleteConnectionPrivate", ("key", row.GetProperty("Id").ToString()));
        Assert.False((await Personal()).GetProperty("Exists").GetBoolean());
    }

    [Fact]
    public async Task ScheduledReportRunsWhenDue()
    {
        // planner holds Scheduler as well as User. The user stays in the host that the whole class
        // shares.
        await host.CreateUserAsync("planner", ReportJobHost.Password, "User", "Scheduler");
        var client = await host.SignedInClientAsync("planner", ReportJobHost.Password);
        Assert.Contains("schedulerDx", await client.GetStringAsync("/Reports/Scheduler"));
        // Picks the schedulable assignment for Warehouse and Detail Grid; its action types must
        // include Queue.
        var assignment = (await client.GetFromJsonAsync<JsonElement>("/Reports/GetReportsForSchedule")).EnumerateArray()
            .First(r => r.GetProperty("ConnectionName").GetString() == "Warehouse" && r.GetProperty("Type").GetString() == "Detail Grid").GetProperty("Id").GetString();
        Assert.Contains("Queue", await client.GetStringAsync("/Reports/GetReportActionType?key=" + assignment));
        // The start is a minute in the past so the schedule is due at once, and the end is 30
        // minutes on. ParametersJSON gives Region North.
        string Schedule(string assignmentId) => JsonSerializer.Serialize(new
        {
            Text = "Hourly sales", StartDate = DateTime.Now.AddMinutes(-1).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
            EndDate = DateTime.Now.AddMinutes(30).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
            AssignmentId = assignmentId, ActionType = "Queue", ParametersJSON = "[{\"ClientId\":\"Region_Value_1\",\"Value\":\"North\"}]"
        });
        // An unknown assignment id is refused with a message, while the real one is accepted.
        Assert.Contains("Invalid scheduled task assignment report", await (await Post(client, "/Reports/AddReportSchedule", ("values", Schedule("none")))).Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, (await Post(client, "/Reports/AddReportSchedule", ("values", Schedule(assignment)))).StatusCode);
        Assert.Contains("Hourly sales", await (await Post(client, "/Reports/GetScheduledReports")).Content.ReadAsStringAsync());
        // Another scheduler cannot delete it.
        await host.CreateUserAsync("planner2", ReportJobHost.Password, "User", "Scheduler");
        var scheduleId = (await (await Post(client, "/Reports/GetScheduledReports")).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data")[0].GetProperty("Id").ToString();
        // planner2 is also a scheduler but did not create the schedule, so its delete answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Post(await host.SignedInClientAsync("planner2", ReportJobHost.Password), "/Reports/Delete", ("key", scheduleId))).StatusCode);

        // Completed lists only planner's results and planner has run nothing else, so with an
        // empty before list the first stored result is the scheduled run.
        var run = await WaitForNew(client, []);
        Assert.Equal("Hourly sales", run.GetProperty("ScheduleSubject").GetString());
        Assert.Contains("\"Amount\":30", await client.GetStringAsync("/Visualize/Report?" + Ids(run) + "&type=Detail%20Grid"));
    }

    [Fact]
    public async Task LogsShowMineAndAdminsSeeAll()
    {
        // A run and a failed run (the private profile with a wrong password), logged by the program.
        var client = await Reporter();
        // West matches no rows, but the query still runs and is logged.
        await client.GetStringAsync(await Execute(client, "West"));
        async Task<string> Personal() => (await (await Post(client, "/Reports/GetPrivateConnections")).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data")[0].GetProperty("Id").ToString();
        // The wrong credentials make the run on Personal fail with 400. They are deleted again
        // afterwards, because PrivateCredentialsAreSetTestedAndCleared expects no saved
        // credentials when it starts.
        var wrong = JsonSerializer.Serialize(new { ConnectionProfileId = host.Personal, ConnectionName = "Personal", UserName = "nobody", Password = "wrong" });
        await Post(client, "/Reports/UpdateConnectionPrivate", ("key", await Personal()), ("values", wrong));
        Assert.Equal(HttpStatusCode.BadRequest, (await Post(client, "/Parameters/Execute", Run("West", profile: host.Personal))).StatusCode);
        await Post(client, "/Reports/DeleteConnectionPrivate", ("key", await Personal()));

        // The log sink writes in batches, a moment behind.
        var range = "?startDate=" + DateTime.Now.AddHours(-1).ToString("s") + "&endDate=" + DateTime.Now.AddHours(1).ToString("s");
        var mine = "";
        for (var deadline = DateTime.UtcNow.AddSeconds(30); !mine.Contains("Query failed on Personal") && DateTime.UtcNow < deadline; await Task.Delay(500))
            mine = await client.GetStringAsync("/Logs/GetCurrentUserLogs" + range);
        // The logged SQL shows ?Region? replaced by 'West', quoted with the parameter's identifier
        // character.
        Assert.Contains("Sending query to Warehouse: SELECT Id, Region, Amount FROM Sales WHERE Region = 'West'", mine);
        Assert.Contains("Query failed on Personal", mine);
        // The user's own log has no sign-in entries, and GetLogs redirects a user who is not an
        // administrator.
        Assert.DoesNotContain("User logged in", mine);
        Assert.Contains("LogsGridDx4", await client.GetStringAsync("/Logs/Index"));
        Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/Logs/GetLogs" + range)).StatusCode);

        // The administrator sees application logs and all logs. The exception list holds the
        // failed query but not the successful one.
        var admin = await host.SignedInClientAsync();
        Assert.Contains("ExceptionLogsGridDx", await admin.GetStringAsync("/Logs/Index"));
        Assert.Contains("Sending query to Warehouse", await admin.GetStringAsync("/Logs/GetLogsForApplication" + range));
        Assert.Contains("Query failed on Personal", await admin.GetStringAsync("/Logs/GetLogs" + range));
        var exceptions = await admin.GetStringAsync("/Logs/GetUnhandledExceptions" + range);
        Assert.Contains("Query failed on Personal", exceptions);
        Assert.DoesNotContain("Sending query to Warehouse", exceptions);
    }

    [Fact]
    public async Task ProfileChangesEmailAndPassword()
    {
        var user = await host.CreateUserAsync("profiler", ReportJobHost.Password, "User");
        var client = await host.SignedInClientAsync("profiler", ReportJobHost.Password);
        Assert.Contains("profiler@example.com", await client.GetStringAsync("/Management/Profile"));
        // An invalid email gets no confirmation message; a valid one does and then shows on the
        // profile page.
        Assert.DoesNotContain("profileMessage", await (await Post(client, "/Management/ProfileUserUpdate", ("UserId", user.Id), ("Email", "not-an-email"))).Content.ReadAsStringAsync());
        Assert.Contains("Your email has been updated", await (await Post(client, "/Management/ProfileUserUpdate", ("UserId", user.Id), ("Email", "new.profiler@example.com"))).Content.ReadAsStringAsync());
        Assert.Contains("new.profiler@example.com", await client.GetStringAsync("/Management/Profile"));

        // A wrong current password changes nothing. The right one changes it, and a new client
        // then signs in with the new password, which login answers with a redirect.
        var wrong = await (await Post(client, "/Management/ProfilePasswordReset", ("CurrentPassword", "Wrong@0001"), ("Password", "Changed@0002"), ("RePassword", "Changed@0002"))).Content.ReadAsStringAsync();
        Assert.DoesNotContain("Password has been changed successfully", wrong);
        Assert.Contains("Password has been changed successfully", await (await Post(client, "/Management/ProfilePasswordReset",
            ("CurrentPassword", ReportJobHost.Password), ("Password", "Changed@0002"), ("RePassword", "Changed@0002"))).Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Redirect, (await host.SignInAsync(host.Client(), "profiler", "Changed@0002")).StatusCode);
    }
}
