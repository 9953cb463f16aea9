using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using MySql.Data.MySqlClient;
using NorvaVel.Reports.Core.Models.Connections;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Services;
using NorvaVel.Reports.Services.Profiles;
using SolriLor;
using Xunit;

namespace NorvaVel.Reports.Tests;

/// <summary>
/// Needs the MariaDB of scripts/mariadb.sh and unixODBC with the MariaDB driver (scripts/odbc.sh).
/// Its profiles name the test DSN WebReportsTest (OdbcDsn), whose database it makes.
/// </summary>
public class QueryServiceTests
{
    [Fact]
    public void StandardOdbcProfileRunsQueriesListsTablesAndChecksItsConnection()
    {
        var connection = TestDatabase.Fresh();
        var data = OdbcDsn.Database("WebReportsTest");
        IConfiguration configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["DatabaseType"] = "MYSQL",
            ["ConnectionStrings:DefaultConnection"] = connection.ConnectionString,
            ["Registration:CompanyID"] = "1001",
            ["Registration:LicenseKey"] = "TEST-KEY"
        }).Build();
        var services = new ServiceCollection();
        new Startup(configuration).ConfigureServices(services);
        using var provider = services.BuildServiceProvider();
        using var scope = provider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<WebReportsDatabaseContext>();

        try
        {
            db.Database.Migrate();
            using (var mysql = new MySqlConnection(connection.ConnectionString))
            {
                mysql.Open();
                new MySqlCommand($"DROP DATABASE IF EXISTS {data.Database}; CREATE DATABASE {data.Database}; USE {data.Database}; CREATE TABLE Orders (Id int, Region varchar(20)); INSERT INTO Orders VALUES (1, 'North'), (2, 'South');", mysql).ExecuteNonQuery();
            }
            var encryption = new EncryptionService(db, NullLogger<EncryptionService>.Instance, null);
            var profiles = new ConnectionProfileService(db, AutoMapperConfiguration.Create(NullLoggerFactory.Instance), encryption,
                new AtRestEncryptionService(encryption, configuration), null, configuration, null, null, NullLogger<ConnectionProfileService>.Instance);
            foreach (var (name, password) in new[] { ("Warehouse", connection.Password), ("Locked", "wrong") })
            {
                profiles.AddConnectionProfiles(new ConnectionProfileViewModel { ProfileName = name, ConnectionType = "Standard ODBC", DSN = "WebReportsTest", UserName = connection.UserID, Password = password });
            }
            var queries = new QueryService(profiles, new MDXService(), configuration, NullLogger<QueryService>.Instance);

            var orders = queries.SendQuery("Warehouse", "SELECT Id, Region FROM Orders ORDER BY Id");
            Assert.Equal([(1, "North"), (2, "South")], orders.Rows.Cast<DataRow>().Select(r => (Convert.ToInt32(r["Id"]), (string)r["Region"])));
            Assert.Contains("Orders", queries.GetSchema("Warehouse", "Tables").Rows.Cast<DataRow>().Select(r => (string)r["TABLE_NAME"]));
            Assert.Equal("Success", queries.CheckConnection("Warehouse"));

            Assert.Contains("Access denied", queries.CheckConnection("Locked"));
            Assert.Empty(queries.SendQuery("Locked", "SELECT Id FROM Orders").Rows);
            Assert.ThrowsAny<Exception>(() => queries.SendQuery("Locked", "SELECT Id FROM Orders", throwOnError: true));
        }
        finally
        {
            db.Database.EnsureDeleted();
        }
    }
}
