/*
 * Builds the program's own host for Oracle or SQL Server from in-memory settings, takes the
 * database context from a scope, and scripts every migration with IMigrator, which needs no
 * connection. Each mapped table must get a CREATE TABLE statement. No MySQL-family column type and
 * no GUID default of the other provider may appear.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NorvaVel.Reports.Database;
using SolriLor;
using Xunit;

namespace NorvaVel.Reports.Tests;

public class MigrationScriptTests
{
    // The connection string is never opened: the script is generated without a server.
    [Theory]
    [InlineData("ORACLE", "Data Source=nowhere", "NEWID\\(")]
    [InlineData("MSSQL", "Server=nowhere", "SYS_GUID\\(")]
    public void ScriptCreatesEveryMappedTableWithTheProvidersTypes(string databaseType, string connectionString, string otherProvidersDefault)
    {
        using var host = Program.CreateHostBuilder([]).ConfigureAppConfiguration(configuration => configuration.AddInMemoryCollection(new Dictionary<string, string>
        {
            ["DatabaseType"] = databaseType,
            ["ConnectionStrings:DefaultConnection"] = connectionString,
            ["Extensions:Enabled"] = "false"
        })).Build();
        using var context = host.Services.CreateScope().ServiceProvider.GetRequiredService<WebReportsDatabaseContext>();

        var script = context.GetService<IMigrator>().GenerateScript();

        // Distinct is needed because several entity types can map to one table. The name may be
        // bracketed (SQL Server) or double-quoted (Oracle).
        foreach (var table in context.Model.GetEntityTypes().Select(e => e.GetTableName()).Distinct())
            Assert.Matches($"CREATE TABLE\\s+[\\[\"]{table}[\\]\"]", script);
        Assert.DoesNotMatch(@"datetime\(6\)|\bchar\(36\)|longtext|longblob|tinyint\(1\)|\bdouble\b|uuid\(\)|" + otherProvidersDefault, script);
    }
}
