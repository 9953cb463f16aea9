using System.Data;
using System.Data.Common;
using System.Net;
using System.Net.Sockets;
using System.Xml.Serialization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Microsoft.EntityFrameworkCore;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Connections;
using NorvaVel.Reports.Core.Models.MDX;
using NorvaVel.Reports.Core.Models.Options;
using NorvaVel.Reports.Core.Models.TreeList;
using NorvaVel.Reports.Core.Models.Views;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Services;
using SolriLor;
using Xunit;

namespace NorvaVel.Reports.Tests;

public class ServicesTests
{
    [Fact]
    public void DataProtectedUnderOnePurposeReadsBackOnlyUnderThatPurpose()
    {
        var service = new AtRestEncryptionService(new EncryptionService(null, null, null), new ConfigurationBuilder().Build());
        var stored = service.Encrypt("monthly totals", "C1K9", EncryptionPurpose.ReportData, "storage-1");

        Assert.Equal("monthly totals", service.Decrypt(stored, "C1K9", EncryptionPurpose.ReportData, "storage-1").Plaintext);
        Assert.False(service.Decrypt(stored, "C1K9", EncryptionPurpose.ReportParameters, "storage-1").Succeeded);
    }

    [Fact]
    public void GroupServiceGroupsAndSumsByTheViewsColumns()
    {
        var table = new DataTable("Details");
        table.Columns.Add("Region", typeof(string));
        table.Columns.Add("Amount", typeof(decimal));
        table.Rows.Add("North", 10m);
        table.Rows.Add("South", 5m);
        table.Rows.Add("North", 2.5m);
        var view = new ViewInfo
        {
            VDMCSGroupedFieldsName = [new VGroup { Value = "Orders.Region" }],
            VDMCSSummaryFieldsName =
            [
                new VSummary { Value = "Orders.Amount", SelectedFunction = "Sum", ColumnName = "SUM(Orders.Amount)" },
                new VSummary { Value = "*", SelectedFunction = "Count", ColumnName = "Orders" }
            ]
        };

        var summary = new GroupService().GroupBy(table, view);

        Assert.Equal([("North", 12.5m, 2), ("South", 5m, 1)],
            summary.Rows.Cast<DataRow>().Select(r => ((string)r["Region"], (decimal)r["SUM(Orders.Amount)"], (int)r["Orders"])));
    }

    /// <summary>
    /// A one-level view of views joins its jobs' summaries on a numeric key, one that is null
    /// in a later job only included.
    /// </summary>
    [Fact]
    public void ViewOfViewsJoinsOneLevelSummariesOnANumericKey()
    {
        var data = new DataSet();
        var orders = data.Tables.Add("Orders");
        orders.Columns.Add("OrdersYear", typeof(int));
        orders.Columns.Add("OrdersCount", typeof(int));
        orders.Rows.Add(2024, 3);
        var returns = data.Tables.Add("Returns");
        returns.Columns.Add("ReturnsYear", typeof(int));
        returns.Columns.Add("ReturnsCount", typeof(int));
        returns.Rows.Add(2024, 1);
        returns.Rows.Add(DBNull.Value, 2);
        returns.Rows.Add(2025, 4);

        var merged = new VoVService().ProcessVoVDS(data, new ViewInfo { VoVGroupLevel = 1 });

        Assert.Equal([(null, null, 2), (2024, 3, 1), (2025, null, 4)],
            merged.Rows.Cast<DataRow>().Select(r => (r["OrdersYear"] as int?, r["OrdersCount"] as int?, r["ReturnsCount"] as int?)));
    }

    /// <summary>
    /// The InterSystems clients get the user name and password as given, quote, ";" and "="
    /// included, in the connection string they open with (a listener stands in for the server).
    /// </summary>
    [Fact]
    public void InterSystemsConnectionsPassTheCredentialsAsGiven()
    {
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        try
        {
            var port = ((IPEndPoint)server.LocalEndpoint).Port.ToString();
            var iris = new IRIS { Server = "127.0.0.1", Port = port, Database = "USER", UserName = "o'neil", Password = "it's;a=b" };
            var cache = new CACHE { Server = "127.0.0.1", Port = port, Database = "USER", UserName = "o'neil", Password = "it's;a=b" };
            iris.Open();
            cache.Open();
            foreach (var connection in new DbConnection[] { iris.Connection, cache.Connection })
            {
                var given = new DbConnectionStringBuilder { ConnectionString = connection.ConnectionString };
                Assert.Equal(("o'neil", "it's;a=b", "USER"), (given["User ID"], given["Password"], connection.Database));
            }
            iris.Close();
            cache.Close();
        }
        finally
        {
            server.Stop();
        }
    }

    /// <summary>
    /// The host, connection and report names that a request's reserved words take are the ones it
    /// built its ReservedWords with, though another request builds its own, or expands dates with
    /// none, in the meantime.
    /// </summary>
    [Fact]
    public void ReservedWordNamesAreTheOnesTheRequestGave()
    {
        _ = new ReservedWords("https://reports.test", "Warehouse", "Sales");
        var other = new Thread(() =>
        {
            _ = new ReservedWords("https://other.test", "Ledger", "Stock");
            ReservedWords.GetStringDateTimeFromReservedWords("@DATE");
        });
        other.Start();
        other.Join();

        Assert.Equal("'https://reports.test' 'Warehouse' 'Sales'", new[] { "@WRHOSTNAME", "@WRCONNECTIONPROFILE", "@WRREPORTNAME" }
            .Aggregate("@WRHOSTNAME @WRCONNECTIONPROFILE @WRREPORTNAME", (text, word) => ReservedWords.NonRangeReservedWords(word, word, null, text, true)));
    }

    /// <summary>
    /// A cube answer whose column axis holds a member with no member info (here the second) gets
    /// that member as a column group, as the row axis does, with its cell.
    /// </summary>
    [Fact]
    public void DeepSeeColumnMemberWithoutMemberInfoIsKeptAsAGroup()
    {
        var answer = new MDXQueryResult
        {
            AxesInfo = [new(), new() { Text = "[Region].Members" }, new() { Text = "" }],
            Result = new()
            {
                Axes = [new Axis { Tuples = [
                    new() { Members = [new() { _ID = "MEMBER_1", Name = "North" }], MemberInfo = [new() { _ID = "MEMBERINFO_1", text = "North", dimName = "Region", levelName = "Region", memberKey = "N" }] },
                    new() { Members = [new() { _ID = "MEMBER_2", Name = "Other" }], MemberInfo = [] }] }],
                CellData = [new() { ValueLogical = "10" }, new() { ValueLogical = "20" }]
            }
        };

        var table = new MDXService().PopulateDeepSeeTable(answer, "", new ViewInfo());

        Assert.Equal([("North", 10m), ("Other", 20m)], table.Rows.Cast<DataRow>().Select(r => (r.IsNull("Region") ? (string)r["null"] : (string)r["Region"], (decimal)r["Count"])));
    }

    /// <summary>
    /// The filter a query sends to one connection of a multi-database view: a node on another
    /// connection is left out there, and where that node is Or-linked after an earlier Or the
    /// filter is left empty, since the rest alone would drop rows that only the left-out node keeps.
    /// </summary>
    [Theory]
    [InlineData("Warehouse", " (Region = 'North' Or\r\n Id = 7 Or\r\n Amount > 5)")]
    [InlineData("Ledger", "")]
    public void FilterForOneConnectionLeavesOutTheOtherConnectionsNodes(string secondNodeConnection, string filter)
    {
        var view = new ViewInfo();
        view.ReportFields.AddRange([
            new() { Connection = "Warehouse", Table = "Sales", Field = "Region" },
            new() { Connection = secondNodeConnection, Table = "Sales", Field = "Id" },
            new() { Connection = "Warehouse", Table = "Sales", Field = "Amount" }]);
        TreeListNode Node(int id, string field, string op, string value, string link) => new() { Id = id, ParentId = -1, Cells = [field, op, value, link, null, true, false] };
        new XmlSerializer(typeof(TreeList)).Serialize(view.FilterInfo, new TreeList
        {
            Columns = [],
            Nodes = [Node(1, "Sales.Region", "Equals", "'North'", "Or"), Node(2, "Sales.Id", "Equals", "7", "Or"), Node(3, "Sales.Amount", "Greater than", "5", "")]
        });

        Assert.Equal(filter, new ViewService(null, null, null, null, null, null, null).GetExpressionFilterStatement(view, "Warehouse", false, false));
    }

    /// <summary>
    /// Registrations are stored by RegistrationService on a fresh MariaDB database of the program's
    /// host; the licensing address is a closed local port, so no call leaves the machine, and no
    /// offline key is made.
    /// </summary>
    [Fact]
    public async Task RegistrationCacheIsActiveOnlyForAStoredActiveRegistration()
    {
        var connection = TestDatabase.Fresh();
        using var host = Program.CreateHostBuilder([]).ConfigureAppConfiguration(settings => settings.AddInMemoryCollection(new Dictionary<string, string>
        {
            ["DatabaseType"] = "MYSQL",
            ["ConnectionStrings:DefaultConnection"] = connection.ConnectionString,
            ["Registration:CompanyID"] = "1001",
            ["Registration:LicenseKey"] = "TEST-KEY"
        })).Build();
        var provider = host.Services;
        var configuration = provider.GetRequiredService<IConfiguration>();
        var cache = provider.GetRequiredService<IRegistrationAuthorizationCache>();
        void Register(bool offline, Action<RegistrationService, RegistrationViewModel> update)
        {
            using var scope = provider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<WebReportsDatabaseContext>();
            db.Registrations.RemoveRange(db.Registrations);
            db.SaveChanges();
            var registrationService = new RegistrationService(db, scope.ServiceProvider.GetRequiredService<IEncryptionService>(),
                scope.ServiceProvider.GetRequiredService<IAtRestEncryptionService>(), configuration,
                scope.ServiceProvider.GetRequiredService<IOptions<RegistrationOptions>>(), Options.Create(new ActiveDirectoryOptions { Domain = "corp.test" }),
                Options.Create(new AuthenticationOptions { Method = "Windows" }), Options.Create(new LicensingServiceOptions { BaseUrl = "http://127.0.0.1:9/Registration" }),
                null, cache, NullLogger<RegistrationService>.Instance);
            update(registrationService, new RegistrationViewModel { CompanyId = 1001, Key = "TEST-KEY", FirstName = "Ada", LastName = "Admin", Email = "ada@example.test", Password = "pw", IsOffline = offline });
        }

        try
        {
            using (var scope = provider.CreateScope())
            {
                scope.ServiceProvider.GetRequiredService<WebReportsDatabaseContext>().Database.Migrate();
            }

            await cache.RefreshAsync();
            Assert.True(cache.IsInitialized);
            Assert.False(cache.IsActive);
            Assert.False(cache.TryGetCompletedReportIdentity(out _, out _));

            // Stored Inactive; the offline check that follows finds no offline key and keeps it so.
            Register(true, (registrationService, model) => registrationService.UpdateRegistration(model, "admin", "unique-1", true));
            await cache.RefreshAsync();
            Assert.False(cache.IsActive);
            Assert.True(cache.TryGetCompletedReportIdentity(out var companyId, out var uniqueId));
            Assert.Equal((1001, "unique-1"), (companyId, uniqueId));

            // Stored Active; the migration step adds a tenant for the admin's and the domain's mail hosts.
            Register(false, (registrationService, model) => registrationService.UpdateRegistration(model, "admin", "unique-2"));
            await cache.RefreshAsync();
            Assert.True(cache.IsActive);
            Assert.True(cache.IsEmailDomainValid("bob@example.test"));
            Assert.False(cache.IsEmailDomainValid("eve@elsewhere.test"));
        }
        finally
        {
            using var scope = provider.CreateScope();
            scope.ServiceProvider.GetRequiredService<WebReportsDatabaseContext>().Database.EnsureDeleted();
        }
    }
}
