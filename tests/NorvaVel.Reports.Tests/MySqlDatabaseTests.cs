using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Database.Entities;
using SolriLor;
using Xunit;

namespace NorvaVel.Reports.Tests;

/// <summary>
/// Needs the MariaDB of scripts/mariadb.sh, or a server named by WEBREPORTS_TEST_MYSQL.
/// </summary>
public class MySqlDatabaseTests
{
    [Fact]
    public void MigrateAppliesTheMySqlSetAndTheContextSavesAndReads()
    {
        var connection = TestDatabase.Fresh();
        IConfiguration configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["DatabaseType"] = "MYSQL",
            ["ConnectionStrings:DefaultConnection"] = connection.ConnectionString
        }).Build();
        var services = new ServiceCollection();
        new Startup(configuration).ConfigureServices(services);
        using var provider = services.BuildServiceProvider();
        WebReportsDatabaseContext Context() => provider.CreateScope().ServiceProvider.GetRequiredService<WebReportsDatabaseContext>();

        try
        {
            using (var db = Context())
            {
                db.Database.Migrate();
                Assert.Equal(
                [
                    "20220809151409_InitialCreateMySql", "20260710150000_AddApiKeyPermissionMask", "20260710150001_AddApiKeyType",
                    "20260728170000_AddPersistentStatisticsHistory", "20260731170000_AddStatisticsActivityResultDataSize",
                    "20260813180000_AddExtensionConfigurations", "20260814120000_AddInstalledExtensions",
                    "20260814150000_AddExtensionConnectionConfigurations", "20260819120000_AddExtensionRoleMappings",
                    "20260831170000_AddInstalledExtensionPackageSigner"
                ], db.Database.GetAppliedMigrations());
                Assert.False(db.Database.HasPendingModelChanges());

                var role = new IdentityRole("Sales");
                var profile = new ConnectionProfile { ProfileName = "Warehouse", Data = "{}" };
                db.Reports.Add(new Report
                {
                    ViewId = "v-1",
                    Name = "Orders",
                    AspNetViewRoles = [new AspNetViewRoles { Role = role, ConnectionProfile = profile, ReportType = "Report" }]
                });
                db.StatisticsReportActivities.Add(new StatisticsReportActivity
                {
                    Id = "a-1", InstanceId = "i-1", HostName = "host", Action = "Execute", Status = "Completed",
                    SubmittedAtUtc = new DateTime(2026, 1, 2, 3, 4, 5), LastUpdatedAtUtc = new DateTime(2026, 1, 2, 3, 4, 6), ResultDataBytes = 42
                });
                db.SaveChanges();
            }

            using (var db = Context())
            {
                var report = db.Reports.Include(r => r.AspNetViewRoles).ThenInclude(v => v.Role).Single(r => r.ViewId == "v-1");
                Assert.Equal("Orders", report.Name);
                Assert.Equal(("Sales", "Report"), (report.AspNetViewRoles.Single().Role.Name, report.AspNetViewRoles.Single().ReportType));
                var activity = db.StatisticsReportActivities.Single(a => a.Id == "a-1");
                Assert.Equal(("Execute", 42L, new DateTime(2026, 1, 2, 3, 4, 6)), (activity.Action, activity.ResultDataBytes.Value, activity.LastUpdatedAtUtc));
            }
        }
        finally
        {
            using var db = Context();
            db.Database.EnsureDeleted();
        }
    }
}
