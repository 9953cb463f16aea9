/*
 * Integration tests that start one program host and check its background jobs by their effects.
 * JobsHost fills the database before startup, and all four tests share that host as a class
 * fixture. Each test then polls, opening a new service scope on each try, until a job's result
 * shows up or a deadline passes. The tests rely on the seeded expired and kept results, the
 * legacy-format secrets, and the notification addresses being in place when the jobs first run.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Connections;
using NorvaVel.Reports.Core.Models.Options;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Database.Entities;
using NorvaVel.Reports.Web.Utilities;
using Xunit;

namespace NorvaVel.Reports.Tests;

/// <summary>
/// The jobs the program runs by itself, on one host whose database holds,
/// before it starts, a stored result past its assignment's expiration and one that is not, a
/// connection profile and an AI key stored in the legacy format (Encryption:WriteVersion2=false),
/// and the startup notification on for two addresses of the mail sink.
/// </summary>
public sealed class BackgroundJobTests(BackgroundJobTests.JobsHost host) : IClassFixture<BackgroundJobTests.JobsHost>
{
    /// <summary>
    /// Created once for the whole test class, so every test sees the same database and mail sink,
    /// which is disposed together with the fixture.
    /// </summary>
    public sealed class JobsHost : ProgramHost, IDisposable
    {
        public const string Url = "https://reports.norvavel.test";
        public MailSink Mail { get; } = new();
        public int ProfileId { get; private set; }

        /// <summary>
        /// The startup-mail test expects this exact value in both the subject and the HTML body.
        /// </summary>
        protected override IDictionary<string, string> Settings => new Dictionary<string, string> { ["ApplicationUrl"] = Url };

        protected override Task SeedAsync(IServiceProvider services)
        {
            var configuration = services.GetRequiredService<IConfiguration>();
            var settings = services.GetRequiredService<IConfigurationService>();
            // Switching WriteVersion2 off before the profile and API key are stored makes them be
            // written in the legacy format, so the rewrite job has something to convert.
            configuration["Encryption:WriteVersion2"] = "false";
            var profile = new ConnectionProfileViewModel { ProfileName = "Legacy", ConnectionType = "MySQL", Server = "127.0.0.1:3306", Database = "sales", UserName = "reader", Password = "secret-e8" };
            services.GetRequiredService<IConnectionProfileService>().AddConnectionProfiles(profile);
            // Read after AddConnectionProfiles, because the rewrite test finds the row by this id.
            ProfileId = profile.ConnectionProfileId;
            settings.UpdateConfiguration("APISettings", new Dictionary<string, string>
            {
                ["Beltalor_APIKey"] = ApiSettingsSecretProtector.Protect("ai-key-e8", configuration, services.GetRequiredService<IAtRestEncryptionService>())
            });
            // Switched back on so that later writes, including the job's rewrite, use the wr2
            // format.
            configuration["Encryption:WriteVersion2"] = "true";

            services.GetRequiredService<IEmailProfileService>().UpdateEmailProfile(new EmailProfileViewModel
            {
                SmtpServer = "127.0.0.1", Port = Mail.SmtpPort.ToString(), SmtpLogin = "mailer", SmtpPassword = "secret", FromEmail = "reports@norvavel.test"
            });
            settings.UpdateConfiguration("ApplicationMaintenance", new Dictionary<string, string> { ["Notification"] = "true", ["NotifyEmails"] = "ops1@norvavel.test;ops2@norvavel.test" });

            var db = services.GetRequiredService<WebReportsDatabaseContext>();
            var admin = db.Users.Single(u => u.UserName == AdminName).Id;
            var role = db.Roles.Single(r => r.Name == "Admin").Id;
            db.Reports.Add(new Report { ViewId = "e4", Name = "E4", Definition = [1] });
            // An Expiration of 1 against ages of two and zero days leaves e4-expired past the
            // limit and e4-kept within it.
            var assignment = new AspNetViewRoles { ViewId = "e4", RoleId = role, ConnectionProfileId = ProfileId, ReportType = "Report", Expiration = 1 };
            // Both results reference the same assignment instance rather than each getting their
            // own.
            foreach (var (id, age) in new[] { ("e4-expired", 2), ("e4-kept", 0) })
                db.DataStorages.Add(new DataStorage { Id = id, ReportType = "InMemory", CreationDate = DateTime.Now.AddDays(-age), ReportViewId = "e4", UserId = admin, RoleId = role, ViewRoles = assignment, Data = new DataContainer { Id = id } });
            db.SaveChanges();
            return Task.CompletedTask;
        }

        public void Dispose() => Mail.Dispose();
    }

    /// <summary>Whether the check holds, in a fresh scope, within the seconds.</summary>
    private async Task<bool> Eventually(Func<IServiceProvider, bool> check, int seconds = 30)
    {
        // Each try runs the check and then waits 250 ms; with the default 30 seconds that is about
        // 120 tries before it gives up and returns false.
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < deadline; await Task.Delay(250))
        {
            // A new scope per try gives each check its own scoped services, so nothing is carried
            // over from an earlier try.
            using var scope = host.Host.Services.CreateScope();
            if (check(scope.ServiceProvider))
                return true;
        }
        return false;
    }

    [Fact]
    public async Task TheSweepersFirstPassDeletesTheExpiredResult()
    {
        // Waits for the sweeper to remove the expired result, then separately confirms that the
        // unexpired one survived.
        Assert.True(await Eventually(services => !services.GetRequiredService<WebReportsDatabaseContext>().DataStorages.Any(s => s.Id == "e4-expired")));
        using var scope = host.Host.Services.CreateScope();
        Assert.True(host.Service<WebReportsDatabaseContext>(scope).DataStorages.Any(s => s.Id == "e4-kept"));
    }

    [Fact]
    public async Task ASettingChangedInTheDatabaseOnlyReachesTheOptionsAtTheNextPoll()
    {
        var options = host.Host.Services.GetRequiredService<IOptionsMonitor<ReportsConfigurationOptions>>();
        // 60 is the value loaded at startup, before any change made by this test.
        Assert.Equal(60, options.CurrentValue.SessionTimeOut);
        // Stored with a new revision, as another instance saves it, and no signal to this one. Stored
        // again until a poll sees it: the poll reads its baseline on its own thread after the start.
        void Store()
        {
            using var scope = host.Host.Services.CreateScope();
            host.Service<IConfigurationService>(scope).AddConfiguration("ReportsConfiguration", new Dictionary<string, string> { ["SessionTimeOut"] = "75" });
        }
        Store();
        // Nothing signals this instance after the store, so the monitor still shows the old value
        // right away.
        Assert.Equal(60, options.CurrentValue.SessionTimeOut);
        // Stores again every five seconds until the monitor reports 75, and fails once 90 seconds
        // have passed (about 18 rounds).
        for (var deadline = DateTime.UtcNow.AddSeconds(90); options.CurrentValue.SessionTimeOut != 75; await Task.Delay(5000), Store())
            Assert.True(DateTime.UtcNow < deadline);
    }

    [Fact]
    public async Task LegacyProfileAndAiKeyAreRewrittenInTheWr2FormatAndReadBackTheSame()
    {
        // Both stored values must carry the wr2: prefix, which shows the job rewrote the legacy
        // entries.
        Assert.True(await Eventually(services => services.GetRequiredService<WebReportsDatabaseContext>() is var db
            && db.ConnectionProfiles.Single(p => p.ConnectionProfileId == host.ProfileId).Data.StartsWith("wr2:")
            && db.Configurations.Single(c => c.Section == "APISettings" && c.Name == "Beltalor_APIKey").Value.StartsWith("wr2:")));
        using var scope = host.Host.Services.CreateScope();
        // Reading back through the services must return the original plain values, so the rewrite
        // lost nothing.
        Assert.Equal("secret-e8", host.Service<IConnectionProfileService>(scope).GetConnectionProfile(host.ProfileId).Password);
        Assert.Equal("ai-key-e8", host.Service<IOptionsSnapshot<APISettingsOptions>>(scope).Value.Beltalor_APIKey);
    }

    [Fact]
    public async Task EachAddressGetsTheApplicationStartedMailNamingTheProgramsAddress()
    {
        // Waits until the sink has received two messages.
        var mails = await host.Mail.WaitForAsync(2);
        // Sorted, so the comparison does not depend on which address was mailed first.
        Assert.Equal(["ops1@norvavel.test", "ops2@norvavel.test"], mails.Select(m => m.To.Mailboxes.Single().Address).Order());
        Assert.All(mails, mail =>
        {
            Assert.Equal("WebReports - Application started - " + JobsHost.Url, mail.Subject);
            Assert.Contains(JobsHost.Url, mail.HtmlBody);
        });
    }
}
