/*
 * Applies and reverts the ExtensionConfigurations step for SQL Server by forwarding both
 * directions to a shared operations helper, which takes a column type as a parameter.
 */
using NorvaVel.Reports.Database;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace NorvaVel.Reports.Database.Migrations.MSSQL
{
    /// <summary>
    /// Platform-API 2.0 Phase 3A — creates the ExtensionConfigurations table
    /// (encrypted per-extension configuration blobs).
    /// </summary>
    [DbContext(typeof(WebReportsDatabaseContext))]
    [Migration("20260813180000_AddExtensionConfigurations")]
    public class AddExtensionConfigurations : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Supplies nvarchar(max), the SQL Server unlimited-length Unicode string type, as that
            // type argument.
            ExtensionConfigurationMigrationOperations.Up(migrationBuilder, "nvarchar(max)");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            ExtensionConfigurationMigrationOperations.Down(migrationBuilder);
        }
    }
}
