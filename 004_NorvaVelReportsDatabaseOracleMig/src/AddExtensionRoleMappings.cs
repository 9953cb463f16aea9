/*
 * Adds the extension role mapping change to the Oracle migration chain, with a shared operations
 * class doing the work in both directions.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Database.Migrations;

#nullable disable

namespace NorvaVel.Reports.Database.Oracle.Migrations
{
    [DbContext(typeof(WebReportsDatabaseContext))]
    [Migration("20260819120000_AddExtensionRoleMappings")]
    public sealed partial class AddExtensionRoleMappings : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Supplies CLOB as the Oracle type name, matching the other extension configuration
            // migrations.
            ExtensionRoleMappingConfigurationMigrationOperations.Up(
                migrationBuilder,
                "CLOB"
            );
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            ExtensionRoleMappingConfigurationMigrationOperations.Down(migrationBuilder);
        }
    }
}
