using System.Data;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Xml.Linq;
using DevExpress.DashboardWeb;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using MimeKit;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Connections;
using NorvaVel.Reports.Core.Models.Options;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Database.Entities;
using Xunit;

namespace NorvaVel.Reports.Tests;

/// <summary>
/// The program's host with the licensing stand-in and the mail sink running as child processes on
/// free loopback ports, an unsigned extension package in its extension folder, and an online
/// registration stored as one the licensing server accepted earlier.
/// </summary>
public sealed class AdminSettingsHost : ProgramHost, IAsyncLifetime
{
    /// <summary>
    /// The unique id the registration is stored under in InitializeAsync; the registration test
    /// posts it back as UniqueID so its form matches the stored registration.
    /// </summary>
    public const string InstallationId = "installation-1";
    /// <summary>
    /// A new temporary folder for each host, holding the extensions, the mail and the web root;
    /// DisposeAsync deletes it with everything in it.
    /// </summary>
    public readonly string Folder = Directory.CreateTempSubdirectory("norvavel-admin-").FullName;
    /// <summary>
    /// The port the mail sink takes SMTP on; it is passed to the sink at start and posted as the
    /// SMTP port by the e-mail profile test.
    /// </summary>
    public readonly int SmtpPort = StandIn.FreePort();
    private readonly int licensingPort = StandIn.FreePort();
    /// <summary>
    /// The processes started in the constructor, kept so DisposeAsync can stop each one.
    /// </summary>
    private readonly List<Process> standIns = [];

    public AdminSettingsHost()
    {
        standIns.Add(StandIn.Start("LicensingServer", [licensingPort], "--urls", $"http://127.0.0.1:{licensingPort}"));
        // The mail sink's HTTP side gets a further port of its own, and --MailFolder points it at
        // the folder ReceivedAsync polls for .eml files.
        standIns.Add(StandIn.Start("MailSink", [SmtpPort], "--urls", $"http://127.0.0.1:{StandIn.FreePort()}", "--SmtpPort", SmtpPort.ToString(), "--MailFolder", MailFolder));
        // The package holds only extension.json and no signature file, which is why the Extensions
        // page lists acme.kit as Failed.
        var package = Directory.CreateDirectory(Path.Combine(Folder, "extensions", "acme.kit")).FullName;
        File.WriteAllText(Path.Combine(package, "extension.json"), """{ "schemaVersion": 1, "id": "acme.kit", "version": "1.0.0", "displayName": "Acme kit" }""");
    }

    public string MailFolder => Path.Combine(Folder, "mail");

    public string WebRoot => Path.Combine(Folder, "wwwroot");

    protected override IDictionary<string, string> Settings => new Dictionary<string, string>
    {
        ["LicensingService:BaseUrl"] = $"http://127.0.0.1:{licensingPort}/Registration",
        ["LicensingService:ExtensionBaseUrl"] = $"http://127.0.0.1:{licensingPort}/Extensions",
        ["Extensions:RootPath"] = Path.Combine(Folder, "extensions")
    };

    /// <summary>
    /// Declared new, and the class itself lists IAsyncLifetime, so xUnit calls this method rather
    /// than the base one; it runs the base first because the admin user must exist before the
    /// registration is stored against the admin's id.
    /// </summary>
    public new async Task InitializeAsync()
    {
        await base.InitializeAsync();
        using var scope = Host.Services.CreateScope();
        var admin = await Service<UserManager<IdentityUser>>(scope).FindByNameAsync(AdminName);
        Service<IRegistrationService>(scope).UpdateRegistration(new RegistrationViewModel
        {
            CompanyId = 1, Key = "test-host-key", Password = "secret", Email = "admin@norvavel.test", FirstName = "Ada", LastName = "Admin"
        }, admin.Id, InstallationId);
        // Uploaded branding images go to a web root of the test's own.
        Host.Services.GetRequiredService<IWebHostEnvironment>().WebRootPath = WebRoot;
    }

    public new async Task DisposeAsync()
    {
        await base.DisposeAsync();
        foreach (var standIn in standIns)
            StandIn.Stop(standIn);
        Directory.Delete(Folder, true);
    }
}

/// <summary>
/// The administration jobs as an admin does them through the program's pages and
/// endpoints.
/// </summary>
public sealed class AdminSettingsJobTests(AdminSettingsHost host) : IClassFixture<AdminSettingsHost>
{
    private const string Refusal = "Refused: the local stand-in licensing server registers, validates and entitles nothing.";

    /// <summary>The settings the Configuration page posts, at their defaults.</summary>
    private static readonly Dictionary<string, string> DefaultConfiguration = new()
    {
        ["VisualizeReportCacheSlidingExpiration"] = "45", ["ReportsCleanupTimer"] = "1", ["Scripting"] = "Unrestricted",
        ["SchedulerBackgroundTaskQueueCapacity"] = "50", ["BackgroundTaskQueueCapacity"] = "500", ["SessionTimeOut"] = "60",
        ["EnableUserPresence"] = "false", ["InMemoryReportCleanup"] = "true", ["InMemoryReportRemoveAfterInactivity"] = "14",
        ["SchedulerParallelThreads"] = "1", ["SchedulerDisabledHosts"] = "", ["ReportsDefaultRetention"] = "3",
        ["RemoveSchedulerHistoryDays"] = "60", ["QueueDownloadReportsParallelThreads"] = "5", ["QueueDownloadReportsCapacity"] = "50",
        ["EnableStatistics"] = "true", ["QueueDashboardHistoryMinutes"] = "15", ["QueueDashboardPollingSeconds"] = "30",
        ["StatisticsRetentionDays"] = "7", ["Notification"] = "false", ["NotificationThreshold"] = "8", ["NotifyEmails"] = "",
        ["Notification2"] = "false", ["NotifyEmails2"] = "", ["Enabled"] = "true", ["RemoveAfterDays"] = "30",
        ["AllowedHosts"] = "", ["AllowedHosts2"] = "", ["Beltalor_APIKey"] = "", ["Beltalor_ChatModel"] = "gpt-5.4",
        ["Beltalor_AnalysisModel"] = "gpt-5.4", ["Beltalor_QueryModel"] = "gpt-5.4", ["Beltalor_max_tokens"] = "65536",
        ["Beltalor_Content"] = "You are a helpful assistant.", ["Beltalor_Streaming"] = "false", ["Beltalor_KnowledgeChunkSize"] = "4096"
    };

    /// <summary>
    /// Checks the Maintenance page and its shrink, then imports a second database of the program
    /// into this host's and checks that a second import adds no rows.
    /// </summary>
    [Fact]
    public async Task MaintenanceShowsTheSizeShrinksAndImportsAnotherDatabaseOfTheProgramOnce()
    {
        var client = await host.SignedInClientAsync();
        // The 8 matches NotificationThreshold in DefaultConfiguration.
        Assert.Contains("notification threshold 8 GB", await PageAsync(client, "/Management/Maintenance"));
        Assert.Contains("Shrink has been executed over database successfully", await BodyAsync(await client.PostAsync("/Management/MaintenanceShrink", Form())));

        // The source: an API key, a user with a role of its own, a user of a domain no tenant here has, a connection profile,
        // a report assigned to that role on the profile, and a schedule of the assignment.
        using (var scope = host.Host.Services.CreateScope())
            host.Service<IRegistrationTenantsService>(scope).UpdateTenantRegistration(new TenantViewModel { CompanyId = 39, LicenseKey = "tenant-key-39", EmailDomain = "example.com" }, "test", "Active");
        // The source is a whole second ProgramHost with its own database; the finally block
        // disposes it even when an assertion fails.
        var source = new ProgramHost();
        await source.InitializeAsync();
        try
        {
            var sourceAdmin = await source.SignedInClientAsync();
            // The key is added through the source's own endpoint; its name, imported-key, is what
            // this host's key list is searched for after the import.
            Assert.Equal(HttpStatusCode.OK, (await sourceAdmin.PostAsync("/Settings/AddAPIKeysSubmit", Form(("Name", "imported-key"),
                ("Key", new string('k', 30)), ("KeyType", "Management"), ("PermissionMask", "32")))).StatusCode);
            using (var scope = source.Host.Services.CreateScope())
            {
                await source.Service<RoleManager<IdentityRole>>(scope).CreateAsync(new IdentityRole("Auditors39"));
                await source.Service<UserManager<IdentityUser>>(scope).CreateAsync(new IdentityUser("eve39") { Email = "eve39@elsewhere.test" }, "Eve@0039");
                source.Service<IConnectionProfileService>(scope).AddConnectionProfiles(new ConnectionProfileViewModel
                {
                    ProfileName = "Profile39", ConnectionType = "MySQL", Server = "127.0.0.1:3306", Database = "webreports", UserName = "webreports", Password = "secret39"
                });
            }
            // dora39 gets the role Auditors39, so the import has to carry over the user, the role
            // and the link between them.
            var dora = await source.CreateUserAsync("dora39", "Dora@0039", "Auditors39");
            using (var scope = source.Host.Services.CreateScope())
            {
                var db = source.Service<WebReportsDatabaseContext>(scope);
                var assignment = new AspNetViewRoles
                {
                    ViewId = "v39", RoleId = db.Roles.Single(r => r.Name == "Auditors39").Id, ReportType = "Report",
                    ConnectionProfileId = db.ConnectionProfiles.Single(p => p.ProfileName == "Profile39").ConnectionProfileId
                };
                // Two SaveChanges calls are needed: the first gives assignment its Id, which the
                // schedule then stores as text in AssignmentId.
                db.Reports.Add(new Report { ViewId = "v39", Name = "Report39", Definition = [1] });
                db.AspNetViewRoles.Add(assignment);
                db.SaveChanges();
                db.ReportsSchedules.Add(new ReportSchedule { Text = "Weekly 39", StartDate = "2026-01-05T08:00:00", EndDate = "2026-01-05T09:00:00", AssignmentId = assignment.Id.ToString(), UserId = dora.Id });
                db.SaveChanges();
            }
            // The source host's own connection string, so the import reads straight from the
            // source database.
            var sourceDatabase = source.Host.Services.GetRequiredService<IConfiguration>().GetConnectionString("DefaultConnection");
            (string, string)[] request = [("SourceUniqueId", "installation-2"), ("SourceDatabaseType", "MYSQL"), ("SourceConnectionString", sourceDatabase)];

            // With no area flag set, the start call is refused with 400 and a plain-text message.
            var refused = await client.PostAsync("/Management/StartWebReportsImport", Form(request));
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Equal("Select at least one WebReports data area to import.", await refused.Content.ReadAsStringAsync());

            // Every area, as an admin ticks every box of the page.
            async Task<JsonElement> ImportAsync()
            {
                // Every bool property WebReportsImportRequest declares is sent as true after the
                // source fields, so the request ticks each area the type has.
                var status = await JsonAsync(await client.PostAsync("/Management/StartWebReportsImport", Form([.. request,
                    .. typeof(WebReportsImportRequest).GetProperties().Where(p => p.PropertyType == typeof(bool)).Select(p => (p.Name, "true"))])));
                // Polls the job named by the JobId of the start call every 250 ms until
                // IsComplete, and fails once 60 seconds have passed.
                for (var deadline = DateTime.UtcNow.AddSeconds(60); !status.GetProperty("IsComplete").GetBoolean(); await Task.Delay(250))
                {
                    Assert.True(DateTime.UtcNow < deadline, "The import did not finish.");
                    status = await JsonAsync(await client.GetAsync("/Management/GetWebReportsImportStatus?jobId=" + status.GetProperty("JobId").GetString()));
                }
                // The whole status JSON is the failure message, so a failed import shows its
                // Details.
                Assert.True(status.GetProperty("Succeeded").GetBoolean(), status.ToString());
                return status;
            }
            // Row counts of nine tables in this host, in a fixed order, so two calls can be
            // compared as arrays.
            int[] Counts()
            {
                using var scope = host.Host.Services.CreateScope();
                var db = host.Service<WebReportsDatabaseContext>(scope);
                return [db.Users.Count(), db.Roles.Count(), db.UserRoles.Count(), db.ConnectionProfiles.Count(), db.Reports.Count(),
                    db.AspNetViewRoles.Count(), db.ReportsSchedules.Count(), db.APIKeys.Count(), db.Configurations.Count()];
            }

            var imported = await ImportAsync();
            // Each detail starts with the area name and a bar; tenants are not imported, and
            // eve39, whose domain no tenant here has, is skipped by name.
            Assert.Contains(imported.GetProperty("Details").EnumerateArray(), detail => detail.GetString().StartsWith("Tenants | Not imported"));
            Assert.Contains(imported.GetProperty("Details").EnumerateArray(), detail => detail.GetString().StartsWith("Users | Skipped user 'eve39'"));
            Assert.Contains(await LoadAsync(client, "/Settings/GetAPIKeys"), key => key.GetProperty("Name").GetString() == "imported-key");
            // Signs in to this host with the password set on the source, so the imported account
            // has to accept it.
            await host.SignedInClientAsync("dora39", "Dora@0039");
            using (var scope = host.Host.Services.CreateScope())
            {
                var db = host.Service<WebReportsDatabaseContext>(scope);
                var profile = host.Service<IConnectionProfileService>(scope).GetConnectionProfile("Profile39");
                // The profile's password reads back through this host's service as the plain text
                // set on the source.
                Assert.Equal("secret39", profile.Password);
                var role = db.Roles.Single(r => r.Name == "Auditors39").Id;
                var doraId = db.Users.Single(u => u.UserName == "dora39").Id;
                Assert.False(db.Users.Any(u => u.UserName == "eve39"));
                Assert.True(db.UserRoles.Any(ur => ur.UserId == doraId && ur.RoleId == role));
                // Single also proves there is exactly one assignment whose role and profile are
                // the ids in this host's database.
                var assignment = db.AspNetViewRoles.Single(a => a.ViewId == "v39" && a.RoleId == role && a.ConnectionProfileId == profile.ConnectionProfileId);
                Assert.Equal("Report39", db.Reports.Single(r => r.ViewId == "v39").Name);
                var schedule = db.ReportsSchedules.Single(s => s.Text == "Weekly 39");
                // The schedule points at this host's assignment and user ids.
                Assert.Equal((assignment.Id.ToString(), doraId), (schedule.AssignmentId, schedule.UserId));
            }

            // Importing the same source again must leave every counted table as it was.
            var counts = Counts();
            await ImportAsync();
            Assert.Equal(counts, Counts());
        }
        finally
        {
            await source.DisposeAsync();
        }
    }

    [Fact]
    public async Task QueueDashboardShowsTheQueuesAndActivitiesWhileStatisticsAreOn()
    {
        var client = await host.SignedInClientAsync();
        var page = await PageAsync(client, "/Management/Queue");
        Assert.Contains("queueActivitiesDx", page);
        // 30 is QueueDashboardPollingSeconds in DefaultConfiguration.
        Assert.Contains("data-polling-seconds=\"30\"", page);

        var snapshot = await JsonAsync(await client.GetAsync("/Management/GetQueueSnapshot"));
        Assert.Contains(snapshot.GetProperty("Queues").EnumerateArray(), queue => queue.GetProperty("QueueType").GetString() == "InMemory");
        var activities = await JsonAsync(await client.GetAsync("/Management/GetStatisticsActivities?skip=0&take=10"));
        // Only proves totalCount is present and numeric: GetProperty throws when it is missing,
        // and GetInt32 throws when it is not a number.
        Assert.True(activities.GetProperty("totalCount").GetInt32() >= 0);

        try
        {
            // With statistics off, the page redirects and the snapshot endpoint answers 404.
            await SaveConfigurationAsync(client, ("EnableStatistics", "false"));
            var redirect = await client.GetAsync("/Management/Queue");
            Assert.Equal(HttpStatusCode.Redirect, redirect.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/Management/GetQueueSnapshot")).StatusCode);
        }
        finally
        {
            // Restores the defaults even when an assertion fails, since every later test in the
            // class shares this host's settings.
            await ResetConfigurationAsync(client);
        }
    }

    [Fact]
    public async Task PresenceFollowsHeartbeatsAndClosedTabsOnceTrackingIsOn()
    {
        var client = await host.SignedInClientAsync();
        // While tracking is off, a heartbeat gets 204 and no body.
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("/Management/UserPresenceHeartbeat", Form(("connectionId", "tab-1")))).StatusCode);
        try
        {
            await SaveConfigurationAsync(client, ("EnableUserPresence", "true"));
            // Once tracking is on, a heartbeat answers with JSON carrying IsOnline and the UserId
            // read below.
            var online = await JsonAsync(await client.PostAsync("/Management/UserPresenceHeartbeat", Form(("connectionId", "tab-1"))));
            Assert.True(online.GetProperty("IsOnline").GetBoolean());
            await client.PostAsync("/Management/UserPresenceHeartbeat", Form(("connectionId", "tab-2")));

            // Two tabs are open; closing tab-1 leaves the user online through tab-2, and only
            // closing tab-2 takes the user offline.
            Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("/Management/UserPresenceDisconnected", Form(("connectionId", "tab-1")))).StatusCode);
            var userId = online.GetProperty("UserId").GetString();
            using (var scope = host.Host.Services.CreateScope())
                Assert.True(host.Service<NorvaVel.Reports.Web.Services.IUserPresenceService>(scope).GetSnapshot(userId).IsOnline);
            await client.PostAsync("/Management/UserPresenceDisconnected", Form(("connectionId", "tab-2")));
            using (var scope = host.Host.Services.CreateScope())
                Assert.False(host.Service<NorvaVel.Reports.Web.Services.IUserPresenceService>(scope).GetSnapshot(userId).IsOnline);

            // Admins watch presence through the hub.
            var negotiate = await client.PostAsync("/hubs/userPresence/negotiate?negotiateVersion=1", Form());
            Assert.Equal(HttpStatusCode.OK, negotiate.StatusCode);
        }
        finally
        {
            await ResetConfigurationAsync(client);
        }
    }

    [Fact]
    public async Task RegistrationShowsTheLicensingServersRefusal()
    {
        var client = await host.SignedInClientAsync();
        var page = await PageAsync(client, "/Settings/Registration");
        // Active comes from the registration AdminSettingsHost.InitializeAsync stored.
        Assert.Contains("Registration is Active", page);
        Assert.Contains("registrationForm", page);
        (string, string)[] registration = [("CompanyId", "1"), ("Key", "test-host-key"), ("Password", "secret"), ("Email", "admin@norvavel.test"),
            ("FirstName", "Ada"), ("LastName", "Admin"), ("UniqueID", AdminSettingsHost.InstallationId), ("IsOffline", "false")];

        Assert.Contains(Refusal, await BodyAsync(await client.PostAsync("/Settings/Registration", Form(registration))));

        // Key and Email are swapped for bad values; BodyAsync still demands 200, so the validation
        // messages come back in the page, where the quote before must is HTML-encoded as &#x27;.
        var invalid = await BodyAsync(await client.PostAsync("/Settings/Registration", Form([.. registration.Where(f => f.Item1 != "Key" && f.Item1 != "Email"), ("Key", "short"), ("Email", "nobody")])));
        Assert.Contains("License Key&#x27; must not be empty.", invalid);
        Assert.Contains("is not a valid email address.", invalid);
        // Neither the refusal nor the invalid post changes the stored registration.
        Assert.Contains("Registration is Active", await PageAsync(client, "/Settings/Registration"));
    }

    [Fact]
    public async Task TenantsAreListedEditedAndDeletedAndNewOnesGoToTheLicensingServer()
    {
        var client = await host.SignedInClientAsync();
        Assert.Contains("tenantsGridDx", await PageAsync(client, "/Settings/TenantsRegistration"));
        // AddNewTenant answers with the empty tenant form.
        Assert.Contains("tenantRegistrationForm", await BodyAsync(await client.PostAsync("/Settings/AddNewTenant", Form())));
        using (var scope = host.Host.Services.CreateScope())
        {
            var users = host.Service<UserManager<IdentityUser>>(scope);
            var admin = await users.FindByNameAsync(ProgramHost.AdminName);
            host.Service<IRegistrationTenantsService>(scope).UpdateTenantRegistration(new TenantViewModel
            {
                CompanyId = 42, LicenseKey = "tenant-key-42", EmailDomain = "acme.example", RegistrationPW = "pw"
            }, admin.Id, "Active");
            // A user of another domain, whose name holds the tenant's; deleting the tenant keeps him.
            await users.CreateAsync(new IdentityUser("carl43") { Email = "carl43@notacme.example" });
        }
        // The list also holds this installation's own registration.
        var tenant = Assert.Single(await LoadAsync(client, "/Settings/GetTenantsRegistration"), t => t.GetProperty("EmailDomain").GetString() == "acme.example");
        // The Single above asserts that exactly one tenant has the domain acme.example; its Id
        // drives the edit and the delete.
        var id = tenant.GetProperty("Id").GetInt32().ToString();
        Assert.Contains("acme.example", await BodyAsync(await client.PostAsync("/Settings/EditTenant", Form(("id", id)))));

        (string, string)[] beta = [("CompanyId", "43"), ("LicenseKey", "tenant-key-43"), ("EmailDomain", "beta.example"), ("RegistrationPW", "pw")];
        // CompanyId 42 clashes with the tenant stored above, and the post gets 400.
        await AssertBadRequestAsync("Provided Company Id already exists with other tenant",
            await client.PostAsync("/Settings/UpdateTenantRegistration", Form([.. beta.Skip(1), ("CompanyId", "42")])));
        // A form whose EmailDomain is b.io gets the Email Domains message with 400.
        await AssertBadRequestAsync("'Email Domains' must not be empty.",
            await client.PostAsync("/Settings/UpdateTenantRegistration", Form([.. beta.Where(f => f.Item1 != "EmailDomain"), ("EmailDomain", "b.io")])));
        await AssertBadRequestAsync(Refusal, await client.PostAsync("/Settings/UpdateTenantRegistration", Form(beta)));

        // Deleting removes the tenant from the list.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/Settings/DeleteTenantRegistration", Form(("id", id)))).StatusCode);
        Assert.DoesNotContain(await LoadAsync(client, "/Settings/GetTenantsRegistration"), t => t.GetProperty("EmailDomain").GetString() == "acme.example");
        // carl43's address only ends with the tenant's domain, and the user has to survive the
        // delete.
        using (var scope = host.Host.Services.CreateScope())
            Assert.NotNull(await host.Service<UserManager<IdentityUser>>(scope).FindByNameAsync("carl43"));
    }

    [Fact]
    public async Task EmailProfileAndTemplatesAreSavedAndTheTestMailArrives()
    {
        var client = await host.SignedInClientAsync();
        Assert.Contains("emailProfileForm", await PageAsync(client, "/Settings/EmailProfile"));
        (string, string)[] profile = [("Transport", "Smtp"), ("SmtpServer", "127.0.0.1"), ("Port", host.SmtpPort.ToString()),
            ("SmtpLogin", "mailer"), ("SmtpPassword", "secret"), ("FromEmail", "reports@norvavel.test")];

        // Without SmtpServer the test send is refused with 400.
        await AssertBadRequestAsync("'Smtp Server' must not be empty.", await client.PostAsync("/Settings/TestEmailProfile", Form(profile.Where(f => f.Item1 != "SmtpServer").ToArray())));
        // The test mail goes through the mail sink on SmtpPort; ReceivedAsync reads it back from
        // the sink's folder.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/Settings/TestEmailProfile", Form(profile))).StatusCode);
        var message = await ReceivedAsync();
        // The recipient is the support address, not the FromEmail posted.
        Assert.Equal("support@reporting-portal.example", message.To.Mailboxes.Single().Address);
        Assert.Equal("reports@norvavel.test", message.From.Mailboxes.Single().Address);
        Assert.Equal("WebReports - Test Email", message.Subject);

        (string, string)[] templates = [("EmailTemplate", "Join us: [@InvitationLink]"), ("PasswordResetEmailTemplate", "Reset: [@PasswordResetLink]"),
            ("ForgotUsernameEmailTemplate", "Your name: [@ForgotUsername]")];
        // The other two templates are sent as they are, but EmailTemplate lacks [@InvitationLink],
        // so the page comes back with 200 and the refusal message.
        var refused = await BodyAsync(await client.PostAsync("/Settings/EmailProfile", Form([.. profile, .. templates.Skip(1), ("EmailTemplate", "Join us")])));
        Assert.Contains("activation link reserved word: [@InvitationLink].", refused);
        // The refused templates were not saved.
        Assert.DoesNotContain("Join us: [@InvitationLink]", await PageAsync(client, "/Settings/EmailProfile"));

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/Settings/EmailProfile", Form([.. profile, .. templates]))).StatusCode);
        var saved = await PageAsync(client, "/Settings/EmailProfile");
        Assert.Contains("Join us: [@InvitationLink]", saved);
        Assert.Contains("reports@norvavel.test", saved);
    }

    [Fact]
    public async Task BrandingIsSavedWithAnUploadedLogoAndRestored()
    {
        var client = await host.SignedInClientAsync();
        Assert.Contains("brandingForm", await PageAsync(client, "/Settings/Branding"));

        // A multipart post with a logo named acme logo.png; a successful save answers with a
        // redirect.
        var saved = await client.PostAsync("/Settings/BrandingSubmit", Branding("acme logo.png"));
        Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);
        var page = await PageAsync(client, "/Settings/Branding");
        Assert.Contains("Branding configuration saved successfully", page);
        Assert.Contains("Acme Reports", page);
        // The space in the file name becomes an underscore, and the file lands in the assets
        // folder of the test's own web root.
        Assert.Contains("/assets/acme_logo.png", page);
        Assert.True(File.Exists(Path.Combine(host.WebRoot, "assets", "acme_logo.png")));

        // Same bytes and content type, and only the file name differs; the page comes back with
        // 200 and the refusal.
        Assert.Contains("is not an allowed image type", await BodyAsync(await client.PostAsync("/Settings/BrandingSubmit", Branding("logo.exe"))));

        // The reset answers 200, and the next load of the page shows that the header text is gone.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/Settings/ResetDefaultBrandingConfiguration", Form())).StatusCode);
        page = await PageAsync(client, "/Settings/Branding");
        Assert.Contains("Branding has been restored.", page);
        Assert.DoesNotContain("Acme Reports", page);
    }

    [Fact]
    public async Task ConfigurationIsSavedNormalizedAppliedAndRestored()
    {
        var client = await host.SignedInClientAsync();
        var page = await PageAsync(client, "/Settings/Configuration");
        // The page shows these settings, the help markup and the address its model list loads
        // from.
        foreach (var part in new[] { "SessionTimeOut", "SchedulerParallelThreads", "StatisticsRetentionDays", "Beltalor_AnalysisModel", "setting-help", "/Settings/GetBeltalorModels" })
            Assert.Contains(part, page);
        // The model list is read with GET and includes the default model.
        Assert.Contains(await LoadAsync(client, "/Settings/GetBeltalorModels", HttpMethod.Get), model => model.GetProperty("Value").GetString() == "gpt-5.4");

        try
        {
            // Saves the defaults with these six fields changed; the save answers with a redirect.
            await SaveConfigurationAsync(client, ("SessionTimeOut", "45"), ("QueueDashboardPollingSeconds", "1"), ("AllowedHosts", "https://portal.example"),
                ("AllowedHosts2", "https://intranet.example"), ("Beltalor_APIKey", "sk-local"), ("RemoveAfterDays", "10"));
            Assert.Contains("Settings saved and applied.", await PageAsync(client, "/Settings/Configuration"));
            using (var scope = host.Host.Services.CreateScope())
            {
                var reports = host.Service<IOptionsSnapshot<ReportsConfigurationOptions>>(scope).Value;
                // SessionTimeOut keeps the 45 posted, but QueueDashboardPollingSeconds posted as 1
                // reads back as 5, so the value is normalized on save.
                Assert.Equal((45, 5), (reports.SessionTimeOut, reports.QueueDashboardPollingSeconds));
                Assert.Equal(10, host.Service<IOptionsSnapshot<LoggingCleanUpOptions>>(scope).Value.RemoveAfterDays);
                // The key is stored, but not as the plain text posted.
                var storedKey = host.Service<IConfigurationService>(scope).GetConfiguration("APISettings")["Beltalor_APIKey"];
                Assert.False(string.IsNullOrEmpty(storedKey));
                Assert.DoesNotContain("sk-local", storedKey);
            }

            // A CORS preflight from the origin saved in AllowedHosts is answered with that origin.
            var preflight = new HttpRequestMessage(HttpMethod.Options, "/Reports/Index");
            preflight.Headers.Add("Origin", "https://portal.example");
            preflight.Headers.Add("Access-Control-Request-Method", "GET");
            Assert.Equal("https://portal.example", (await client.SendAsync(preflight)).Headers.GetValues("Access-Control-Allow-Origin").Single());
            // AllowedHosts2 appears in the Content-Security-Policy header of an ordinary page
            // response.
            var framed = await client.GetAsync("/Settings/Configuration");
            Assert.Contains("https://intranet.example", framed.Headers.GetValues("Content-Security-Policy").Single());
        }
        finally
        {
            await ResetConfigurationAsync(client);
        }
        // A new scope takes a fresh options snapshot, which shows SessionTimeOut back at the
        // default of 60.
        using (var scope = host.Host.Services.CreateScope())
            Assert.Equal(60, host.Service<IOptionsSnapshot<ReportsConfigurationOptions>>(scope).Value.SessionTimeOut);
    }

    [Fact]
    public async Task ApiKeysAreAddedEditedListedAndDeleted()
    {
        var client = await host.SignedInClientAsync();
        var page = await PageAsync(client, "/Settings/APIKeys");
        Assert.Contains("apiGridDx", page);
        Assert.Contains("/Settings/DeleteAPIKey", page);
        // AddAPIKey answers with the edit form.
        Assert.Contains("apiKeyEditForm", await BodyAsync(await client.PostAsync("/Settings/AddAPIKey", Form())));
        // The user list behind the key form includes the support address.
        Assert.Contains(await LoadAsync(client, "/Settings/GetUsers"), user => user.GetProperty("Email").GetString() == "support@reporting-portal.example");

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/Settings/AddAPIKeysSubmit", Form(("Name", "ops-key"), ("Key", new string('o', 30)),
            ("KeyType", "Management"), ("PermissionMask", "33"), ("AllowedHosts", "10.0.0.1")))).StatusCode);
        var key = Assert.Single(await LoadAsync(client, "/Settings/GetAPIKeys"), k => k.GetProperty("Name").GetString() == "ops-key");
        var id = key.GetProperty("Id").GetInt32().ToString();
        Assert.Equal("10.0.0.1", key.GetProperty("AllowedHosts").GetString());

        Assert.Contains("value=\"ops-key\"", await BodyAsync(await client.PostAsync("/Settings/EditAPIKey", Form(("id", id)))));
        // The edit posts no Key, with ForEdit true; PermissionMask drops from 33 to 1 and
        // Description is set.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/Settings/EditAPIKeysSubmit", Form(("Id", id), ("Name", "ops-key"), ("KeyType", "Management"),
            ("PermissionMask", "1"), ("Description", "Operations"), ("ForEdit", "true")))).StatusCode);
        key = Assert.Single(await LoadAsync(client, "/Settings/GetAPIKeys"), k => k.GetProperty("Name").GetString() == "ops-key");
        Assert.Equal("Operations", key.GetProperty("Description").GetString());
        Assert.Equal(1, key.GetProperty("PermissionMask").GetInt32());

        // Delete uses the DELETE method, with the id in a form field named key.
        Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(new HttpRequestMessage(HttpMethod.Delete, "/Settings/DeleteAPIKey") { Content = Form(("key", id)) })).StatusCode);
        Assert.DoesNotContain(await LoadAsync(client, "/Settings/GetAPIKeys"), k => k.GetProperty("Name").GetString() == "ops-key");
    }

    [Fact]
    public async Task RuleADuplicateApiKeyNameIsRefused()
    {
        var client = await host.SignedInClientAsync();
        var apiKey = Form(("Name", "shared-key"), ("Key", new string('s', 30)), ("KeyType", "Management"), ("PermissionMask", "1"));
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/Settings/AddAPIKeysSubmit", apiKey)).StatusCode);

        // Same name with a different key and mask is refused with 400, and only one row of that
        // name remains.
        await AssertBadRequestAsync("API Key Name already exists!", await client.PostAsync("/Settings/AddAPIKeysSubmit",
            Form(("Name", "shared-key"), ("Key", new string('t', 30)), ("KeyType", "Management"), ("PermissionMask", "2"))));
        Assert.Single(await LoadAsync(client, "/Settings/GetAPIKeys"), k => k.GetProperty("Name").GetString() == "shared-key");
    }

    [Fact]
    public async Task ExtensionInstallIsRefusedByTheLicensingServerAndOtherUsersAreKeptOut()
    {
        var client = await host.SignedInClientAsync();
        // The package id and version are those of the extension.json the host wrote.
        var install = await client.PostAsync("/Settings/Extensions/install", Form(("extensionId", "acme.kit"), ("version", "1.0.0")));
        Assert.Equal(HttpStatusCode.Redirect, install.StatusCode);
        // Install answers with a redirect to the available tab, whose page then shows the
        // licensing refusal.
        Assert.Equal("/Settings/Extensions?tab=available", install.Headers.Location.OriginalString);
        Assert.Contains("alert-danger\">This WebReports installation is not authorized by the licensing service.", await PageAsync(client, "/Settings/Extensions?tab=available"));

        // An account in the plain User role is redirected to the permission-denied page.
        await host.CreateUserAsync("extension.viewer", "Viewer@0001", "User");
        var viewer = await host.SignedInClientAsync("extension.viewer", "Viewer@0001");
        var refused = await viewer.GetAsync("/Settings/Extensions");
        Assert.Equal(HttpStatusCode.Redirect, refused.StatusCode);
        Assert.Equal("/Home/PermissionDenied", refused.Headers.Location.AbsolutePath);
    }

    [Fact]
    public async Task RuleTheExtensionsPageListsInstalledModulesWithStatusAndReasonAndTheMarketplaceTabShowsTheRefusal()
    {
        var client = await host.SignedInClientAsync();
        var installed = await PageAsync(client, "/Settings/Extensions");
        // The package the host wrote is listed as Failed, with the reason that it has no signature
        // file.
        Assert.Contains("<td>acme.kit</td>", installed);
        Assert.Contains("<td>Failed</td>", installed);
        Assert.Contains("The signature file was not found", installed);

        var marketplace = await PageAsync(client, "/Settings/Extensions?tab=available");
        // The marketplace tab shows the same refusal and offers nothing.
        Assert.Contains("extensionMarketplaceMessage\">This WebReports installation is not authorized by the licensing service.", marketplace);
        Assert.Contains("No extensions are offered.", marketplace);
    }

    [Fact]
    public async Task DashboardDataComesThroughTheDashboardRouteAndTheDesignersAnswerPlainly()
    {
        var client = await host.SignedInClientAsync();
        Assert.Contains("dashboardDx", await PageAsync(client, "/UserDashboard/Index"));
        string dashboardId;
        using (var scope = host.Host.Services.CreateScope())
        {
            // The designer saves a layout; a memory run of it leaves its data under the short URL.
            var layout = XDocument.Parse("<Dashboard><Title Text=\"Sales\" /><DataSources><ObjectDataSource Name=\"Details\" /></DataSources><Items /></Dashboard>");
            // AddDashboard returns the view id the layout is listed under, with the name given.
            var viewId = host.Service<IEditableDashboardStorage>(scope).AddDashboard(layout, "Sales dashboard");
            Assert.Contains(host.Service<IEditableDashboardStorage>(scope).GetAvailableDashboardsInfo(), d => d.ID == viewId && d.Name == "Sales dashboard");
            // The table is named Details after the layout's ObjectDataSource, and the XML is
            // written with its schema so the column types come back with the data.
            var data = new DataSet();
            var details = data.Tables.Add("Details");
            details.Columns.Add("Region", typeof(string));
            details.Columns.Add("Amount", typeof(decimal));
            details.Rows.Add("North", 120.5m);
            details.Rows.Add("South", 80m);
            using var xml = new MemoryStream();
            data.WriteXml(xml, XmlWriteMode.WriteSchema);
            // Encrypted with dash-sales for ReportData and cached under the same key, as the
            // DataContainer the identifier below points to.
            using var encrypted = host.Service<IEncryptionServiceCBC>(scope).Encrypt(xml, "dash-sales", EncryptionPurpose.ReportData);
            host.Service<IMemoryCache>(scope).Set("dash-sales", new DataContainer { Output = encrypted.ToArray() });
            // The identifier ties the view id, the memory source and the cache key dash-sales
            // together; its string form, escaped, is the dashboardId of the request.
            dashboardId = new ReportIdentifier("Sales dashboard", viewId, "Storage", "memory", "Visualize", true, "dash-sales").ToString();
        }

        // The rows come back as JSON under the data source's name, in the order added, with the
        // decimal intact.
        var rows = (await JsonAsync(await client.GetAsync("/api/dashboard/Data?dashboardId=" + Uri.EscapeDataString(dashboardId)))).GetProperty("Details").EnumerateArray().ToList();
        Assert.Equal(["North", "South"], rows.Select(r => r.GetProperty("Region").GetString()));
        Assert.Equal(120.5m, rows[0].GetProperty("Amount").GetDecimal());
        // A client that has not signed in is redirected away from the data route.
        var anonymous = await host.Client().GetAsync("/api/dashboard/Data?dashboardId=" + Uri.EscapeDataString(dashboardId));
        Assert.Equal(HttpStatusCode.Redirect, anonymous.StatusCode);

        // Each designer endpoint answers 501 with a plain message.
        foreach (var designer in new[] { "/WRv10ReportDesigner/Invoke", "/WRv10QueryBuilder/Invoke" })
        {
            var answer = await client.PostAsync(designer, Form());
            Assert.Equal(HttpStatusCode.NotImplemented, answer.StatusCode);
            Assert.Contains("is not available in this build.", await answer.Content.ReadAsStringAsync());
        }
    }

    [Fact]
    public async Task ExpressionPlaygroundAddsComputedColumnsToTheSampleRows()
    {
        var client = await host.SignedInClientAsync();
        // The sample data has five rows.
        Assert.Equal(5, (await LoadAsync(client, "/Reports/GetExpressionData", HttpMethod.Get)).Count);
        Assert.Contains("ExpressionGrid", await BodyAsync(await client.PostAsync("/Reports/ReloadExpressionGrid", Form())), StringComparison.OrdinalIgnoreCase);

        // Total multiplies two sample columns; Broken's expression is unfinished, yet its post
        // still answers 200.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/Reports/AddExpressionToGrid", Form(("ColumnName", "Total"), ("DataType", "Number"),
            ("ExpressionString", "[Quantity] * [UnitPrice]"), ("DetailExpression", "true")))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/Reports/AddExpressionToGrid", Form(("ColumnName", "Broken"), ("DataType", "System.Decimal"),
            ("ExpressionString", "[Quantity] *"), ("DetailExpression", "true")))).StatusCode);

        var first = (await LoadAsync(client, "/Reports/GetExpressionData", HttpMethod.Get)).Single(row => row.GetProperty("ID").GetInt32() == 1);
        // Computed columns appear under the @VDMEX. prefix: row 1 gives 234 for Total, and the
        // broken one is null rather than failing the grid.
        Assert.Equal(234m, first.GetProperty("@VDMEX.Total").GetDecimal());
        Assert.Equal(JsonValueKind.Null, first.GetProperty("@VDMEX.Broken").ValueKind);
    }

    [Fact]
    public async Task DynamicReportsPageAnswersTheQuestionAndShowsItsData()
    {
        var client = await host.SignedInClientAsync();
        var page = await PageAsync(client, "/DynamicReports/Index");
        Assert.Contains("dynamicTreeDx", page);
        Assert.Contains("dynamicQuestionDx", page);

        // The tree has 11 nodes.
        Assert.Equal(11, (await LoadAsync(client, "/DynamicReports/GetTreeData")).Count);
        // The answer to the question is the query text, which is then posted back as query.
        Assert.Equal("SELECT * FROM GOD_MODE", await BodyAsync(await client.PostAsync("/DynamicReports/SubmitQuestion", Form(("question", "Who bought most?"), ("selectedIds", "1,2")))));
        Assert.Contains("/DynamicReports/GetData", await BodyAsync(await client.PostAsync("/DynamicReports/GetDataResult", Form())));
        // With that query, GetData gives the rows named Test 1 and Test 3 in that order; with no
        // query field at all it gives none.
        Assert.Equal(["Test 1", "Test 3"], (await LoadAsync(client, "/DynamicReports/GetData", HttpMethod.Post, ("query", "SELECT * FROM GOD_MODE"))).Select(r => r.GetProperty("Name").GetString()));
        Assert.Empty(await LoadAsync(client, "/DynamicReports/GetData"));
    }

    /// <summary>
    /// Builds a url-encoded body in the order given; a name given twice is sent twice, which is why
    /// callers that replace a field first filter the old one out.
    /// </summary>
    private static FormUrlEncodedContent Form(params (string Name, string Value)[] fields) =>
        new(fields.Select(field => KeyValuePair.Create(field.Name, field.Value)));

    /// <summary>
    /// Five text fields and a logo of eight fixed bytes declared as image/png; only the logo's file
    /// name varies between calls.
    /// </summary>
    private static MultipartFormDataContent Branding(string logoName)
    {
        var form = new MultipartFormDataContent();
        foreach (var (name, value) in new[] { ("type", "Branding"), ("HeaderText", "Acme Reports"), ("PrimaryColor", "#123456"), ("PrimaryFocusColor", "#234567"), ("SecondaryColor", "#345678") })
            form.Add(new StringContent(value), name);
        var logo = new ByteArrayContent([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        logo.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        form.Add(logo, "Logo", logoName);
        return form;
    }

    private static async Task<string> BodyAsync(HttpResponseMessage response)
    {
        // The body is read before the assertion, so a failing status puts the URL, the status and
        // the body in the message.
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == HttpStatusCode.OK, $"{response.RequestMessage.RequestUri}: {response.StatusCode} {body}");
        return body;
    }

    private static async Task<string> PageAsync(HttpClient client, string url) => await BodyAsync(await client.GetAsync(url));

    private static async Task<JsonElement> JsonAsync(HttpResponseMessage response) => JsonDocument.Parse(await BodyAsync(response)).RootElement;

    private static async Task AssertBadRequestAsync(string expected, HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains(expected, await response.Content.ReadAsStringAsync());
    }

    /// <summary>The rows a grid's data source loads.</summary>
    private static async Task<List<JsonElement>> LoadAsync(HttpClient client, string url, HttpMethod method = null, params (string, string)[] fields)
    {
        // POST by default, as the grids load; only a POST carries the form fields, so fields given
        // with another method are dropped.
        var request = new HttpRequestMessage(method ?? HttpMethod.Post, url);
        if (request.Method == HttpMethod.Post)
            request.Content = Form(fields);
        // The rows are the elements of the data array of the JSON answer.
        return (await JsonAsync(await client.SendAsync(request))).GetProperty("data").EnumerateArray().ToList();
    }

    private static async Task SaveConfigurationAsync(HttpClient client, params (string Name, string Value)[] changes)
    {
        // The page posts every setting, so the defaults go with the changes laid over them; a
        // field left out would not be kept at its default.
        var form = new Dictionary<string, string>(DefaultConfiguration);
        foreach (var (name, value) in changes)
            form[name] = value;
        var response = await client.PostAsync("/Settings/ConfigurationSubmit", new FormUrlEncodedContent(form));
        // A successful save answers with a redirect, not 200.
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
    }

    private static async Task ResetConfigurationAsync(HttpClient client) =>
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/Settings/ResetDefaultReportConfiguration", Form())).StatusCode);

    private async Task<MimeMessage> ReceivedAsync()
    {
        // Polls every 200 ms for up to 15 seconds; the mail folder may not exist yet, and its
        // absence counts as no mail.
        for (var deadline = DateTime.UtcNow.AddSeconds(15); ; await Task.Delay(200))
        {
            var files = Directory.Exists(host.MailFolder) ? Directory.GetFiles(host.MailFolder, "*.eml") : [];
            if (files.Length > 0)
                return MimeMessage.Load(Assert.Single(files));
            Assert.True(DateTime.UtcNow < deadline, "No mail arrived at the mail sink.");
        }
    }
}
