/*
 * Applies and reverts the extension connection configuration schema by delegating to
 * ExtensionConnectionConfigurationMigrationOperations, so the schema logic lives in the shared
 * helper, not in this MySQL migration.
 */
using NorvaVel.Reports.Database.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace NorvaVel.Reports.Database.MySql.Migrations;

[DbContext(typeof(WebReportsDatabaseContext))]
[Migration("20260814150000_AddExtensionConnectionConfigurations")]
public sealed class AddExtensionConnectionConfigurations : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Passes longtext, a MySQL text type, as the column type argument to the helper.
        ExtensionConnectionConfigurationMigrationOperations.Up(migrationBuilder, "longtext");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        ExtensionConnectionConfigurationMigrationOperations.Down(migrationBuilder);
    }
}
