/*
 * Hands both applying and rolling back the extension configuration schema to the shared
 * ExtensionConfigurationMigrationOperations helper, supplying only what is specific to MySQL.
 */
using NorvaVel.Reports.Database.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace NorvaVel.Reports.Database.MySql.Migrations;

[DbContext(typeof(WebReportsDatabaseContext))]
[Migration("20260813180000_AddExtensionConfigurations")]
public class AddExtensionConfigurations : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The MySQL type name longtext is the only provider-specific input given to the shared
        // helper.
        ExtensionConfigurationMigrationOperations.Up(migrationBuilder, "longtext");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        ExtensionConfigurationMigrationOperations.Down(migrationBuilder);
    }
}
