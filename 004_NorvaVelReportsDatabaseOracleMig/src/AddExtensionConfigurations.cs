/*
 * Registers the extension configuration schema change for the Oracle context and hands both
 * directions to a shared operations class.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Database.Migrations;
#nullable disable

namespace NorvaVel.Reports.Database.Oracle.Migrations
{
    [DbContext(typeof(WebReportsDatabaseContext))]
    [Migration("20260813180000_AddExtensionConfigurations")]
    public partial class AddExtensionConfigurations : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Passes the Oracle type name CLOB as the second argument; how the shared Up uses it
            // is decided inside that class.
            ExtensionConfigurationMigrationOperations.Up(
                migrationBuilder,
                "CLOB"
            );
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rollback takes only the builder, with no type name.
            ExtensionConfigurationMigrationOperations.Down(migrationBuilder);
        }
    }
}
