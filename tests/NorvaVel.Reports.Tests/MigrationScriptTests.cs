using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using NorvaVel.Reports.Database;
using Xunit;

namespace NorvaVel.Reports.Tests;

public class MigrationScriptTests
{
    // The connection strings are never opened: the script is generated without a server.
    private static WebReportsDatabaseContext Context(string databaseType)
    {
        var builder = new DbContextOptionsBuilder<WebReportsDatabaseContext>();
        if (databaseType == "ORACLE")
            builder.UseOracle("Data Source=nowhere", o => o.MigrationsAssembly("NorvaVel.Reports.Database.OracleMigrations"));
        else
            builder.UseSqlServer("Server=nowhere", o => o.MigrationsAssembly("NorvaVel.Reports.Database.Migration"));
        return new WebReportsDatabaseContext(builder.Options);
    }

    [Theory]
    [InlineData("ORACLE")]
    [InlineData("MSSQL")]
    public void ScriptCreatesEveryMappedTable(string databaseType)
    {
        using var context = Context(databaseType);
        var script = context.GetService<IMigrator>().GenerateScript();

        foreach (var table in context.Model.GetEntityTypes().Select(e => e.GetTableName()).Distinct())
            Assert.Matches($"CREATE TABLE\\s+[\\[\"]{table}[\\]\"]", script);
    }

    // Known failure until the shared 006 helper PersistentStatisticsMigrationOperations gets
    // provider-valid types (separate work): its statistics tables are the only MySQL types left.
    [Theory]
    [InlineData("ORACLE")]
    [InlineData("MSSQL")]
    public void ScriptHoldsNoMySqlOnlyType(string databaseType)
    {
        using var context = Context(databaseType);
        var script = context.GetService<IMigrator>().GenerateScript();

        Assert.DoesNotMatch(@"datetime\(6\)|\bchar\(36\)|longtext|longblob|tinyint\(1\)|\bdouble\b|uuid\(\)", script);
    }
}
