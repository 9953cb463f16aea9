/*
 * Registers the extension connection configuration change for Oracle by passing Up and Down to a
 * shared operations class; the migration class is sealed, so nothing can derive from it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Database.Migrations;

#nullable disable

namespace NorvaVel.Reports.Database.Oracle.Migrations
{
    [DbContext(typeof(WebReportsDatabaseContext))]
    [Migration("20260814150000_AddExtensionConnectionConfigurations")]
    public sealed partial class AddExtensionConnectionConfigurations : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Hands over the Oracle type name CLOB, the same value the extension configuration
            // migration passes.
            ExtensionConnectionConfigurationMigrationOperations.Up(
                migrationBuilder,
                "CLOB"
            );
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            ExtensionConnectionConfigurationMigrationOperations.Down(migrationBuilder);
        }
    }
}
