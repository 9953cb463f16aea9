using System.Data;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MySql.Data.MySqlClient;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Connections;
using NorvaVel.Reports.Database;
using Xunit;

namespace NorvaVel.Reports.Tests;

/// <summary>
/// The program's host with a Sales table in its database, reached through a Standard ODBC profile
/// (a DSN in a system odbc.ini of its own, named by ODBCSYSINI, beside a copy of the installed
/// driver list), the report "Sales" (an advanced query with a required Region parameter, and a
/// finished report layout in the DevExpress stand-in's form) assigned to the role User on that
/// profile for all four output types, and the users reporter (User, Queue, Beltalor Analysis) and
/// outsider (Publisher, no assignment).
/// </summary>
public class ReportJobHost : ProgramHost, IAsyncLifetime
{
    public const string Report = "Sales";
    public const string Password = "Reports@0001";
    public string ViewId { get; } = Guid.NewGuid().ToString();
    public int ProfileId { get; private set; }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    private readonly string odbcDir = Directory.CreateTempSubdirectory("norvavel-odbc-").FullName;

    public new async Task InitializeAsync()
    {
        await base.InitializeAsync();
        using var scope = Host.Services.CreateScope();
        var connection = new MySqlConnectionStringBuilder(Service<IConfiguration>(scope).GetConnectionString("DefaultConnection"));
        using (var mysql = new MySqlConnection(connection.ConnectionString))
        {
            mysql.Open();
            new MySqlCommand("CREATE TABLE Sales (Id int, Region varchar(20), Amount int);"
                + "INSERT INTO Sales VALUES (1, 'North', 10), (2, 'South', 20), (3, 'North', 30);", mysql).ExecuteNonQuery();
        }
        File.Copy("/etc/odbcinst.ini", Path.Combine(odbcDir, "odbcinst.ini"));
        File.WriteAllText(Path.Combine(odbcDir, "odbc.ini"), $"[WebReportsJobs]\nDriver = MariaDB Unicode\nServer = {connection.Server}\nPort = {connection.Port}\nDatabase = {connection.Database}\n");
        setenv("ODBCSYSINI", odbcDir, 1);

        var profiles = Service<IConnectionProfileService>(scope);
        profiles.AddConnectionProfiles(new ConnectionProfileViewModel { ProfileName = "Warehouse", ConnectionType = "Standard ODBC", DSN = "WebReportsJobs", UserName = connection.UserID, Password = connection.Password });
        var db = Service<WebReportsDatabaseContext>(scope);
        ProfileId = db.ConnectionProfiles.Single(p => p.ProfileName == "Warehouse").ConnectionProfileId;
        db.Reports.Add(new NorvaVel.Reports.Database.Entities.Report { ViewId = ViewId, Name = Report, Category = "Sales", Description = "Sales by region", Definition = Encoding.UTF8.GetBytes(Definition) });
        db.SaveChanges();
        var roles = Service<RoleManager<IdentityRole>>(scope);
        var assigned = await Service<IAvailableReports>(scope).AddReportAssignment(new ReportItem
        {
            Name = Report,
            Connections = [ProfileId.ToString()],
            Roles = [(await roles.FindByNameAsync("User")).Id],
            Types = ["Detail Grid", "Summary Grid", "Finished Report", "Visualize"]
        });
        Assert.True(assigned.Succeeded, assigned.Message);
        await CreateUserAsync("reporter", Password, "User", "Queue", "Beltalor Analysis");
        await CreateUserAsync("outsider", Password, "Publisher");
    }

    public new async Task DisposeAsync()
    {
        await base.DisposeAsync();
        Directory.Delete(odbcDir, true);
    }

    /// <summary>
    /// The view definition: "!!Key!!value" lines as ViewService reads them. The Parameter line's
    /// parts: name, type, dynamic, default, value list, dynamic query, data type, identifier,
    /// description, prompt page, order, enabled, variable filter, suppress SQL, SQL statement,
    /// suppress value, required.
    /// </summary>
    private const string Definition = """
        !!Version!!10.0.0.0
        !!UseAdvancedQuery!!True
        !!AdvancedDetails!!SELECT Id, Region, Amount FROM Sales WHERE Region = ?Region ORDER BY Id
        !!Parameter!!?Region!!Value!!False!!!!!!!!String!!'!!Region!!1!!1!!True!!False!!False!!!!!!True
        !!StartFinishedReport!!
        <Report Name="Sales" DataMember="Details"><Bands><DetailBand /></Bands></Report>
        !!EndFinishedReport!!
        """;
}

public class ReportJobTests(ReportJobHost host) : IClassFixture<ReportJobHost>
{
    private static FormUrlEncodedContent Form(params (string Key, string Value)[] fields)
        => new(fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value)));

    private (string, string)[] Run(string region, string type) =>
    [
        ("reportQuery.Name", ReportJobHost.Report), ("reportQuery.ViewId", host.ViewId), ("reportQuery.ConnectionId", host.ProfileId.ToString()),
        ("reportQuery.Type", type), ("viewParameters[0].ClientId", "Region_Value_1"), ("viewParameters[0].Value", region)
    ];

    [Fact]
    public async Task B15_RunNowAndView()
    {
        var client = await host.SignedInClientAsync("reporter", ReportJobHost.Password);
        var response = await client.PostAsync("/Parameters/Execute", Form(Run("North", "Detail Grid")));
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, body);
        var page = await client.GetAsync(body.Trim('"'));
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
    }
}
