using NorvaVel.Reports.Database;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace NorvaVel.Reports.Database.Migrations.MSSQL
{
    /// <summary>
    /// Platform-API 2.0 Phase 3B — adds the ExtensionRoleMappings table (one row per
    /// external-group -> InfoSite-role mapping, encrypted ExternalGroup) and the
    /// InfoSiteUserGroups.ExtensionManaged marker column.
    /// </summary>
    [DbContext(typeof(WebReportsDatabaseContext))]
    [Migration("20260819120000_AddExtensionRoleMappings")]
    public sealed class AddExtensionRoleMappings : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // "nvarchar(max)" is the SQL Server column type passed to the shared helper, the same
            // argument the other extension configuration migrations pass.
            ExtensionRoleMappingConfigurationMigrationOperations.Up(migrationBuilder, "nvarchar(max)");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down takes no type argument; it must reverse both the ExtensionRoleMappings table
            // and the ExtensionManaged column that the summary names.
            ExtensionRoleMappingConfigurationMigrationOperations.Down(migrationBuilder);
        }
    }
}
