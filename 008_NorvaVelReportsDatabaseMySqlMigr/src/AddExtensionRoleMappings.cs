/*
 * Creates and removes the extension role mapping schema through
 * ExtensionRoleMappingConfigurationMigrationOperations, so this MySQL migration only names the
 * type and forwards the builder.
 */
using NorvaVel.Reports.Database.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace NorvaVel.Reports.Database.MySql.Migrations;

[DbContext(typeof(WebReportsDatabaseContext))]
[Migration("20260819120000_AddExtensionRoleMappings")]
public sealed class AddExtensionRoleMappings : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Up needs the MySQL type name longtext, while Down is called without any type argument.
        ExtensionRoleMappingConfigurationMigrationOperations.Up(migrationBuilder, "longtext");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        ExtensionRoleMappingConfigurationMigrationOperations.Down(migrationBuilder);
    }
}
