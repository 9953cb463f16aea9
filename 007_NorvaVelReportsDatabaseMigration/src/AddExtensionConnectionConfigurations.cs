/*
 * Registers the ExtensionConnectionConfigurations step against the reports context; Up and Down do
 * no work of their own and forward to a shared operations helper, with Up supplying the SQL Server
 * column type.
 */
using NorvaVel.Reports.Database;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace NorvaVel.Reports.Database.Migrations.MSSQL
{
    /// <summary>
    /// Platform-API 2.0 Phase 3D — adds the ExtensionConnectionConfigurations table
    /// (encrypted per-extension connection credentials + grant-enable switch).
    /// </summary>
    [DbContext(typeof(WebReportsDatabaseContext))]
    [Migration("20260814150000_AddExtensionConnectionConfigurations")]
    public sealed class AddExtensionConnectionConfigurations : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            ExtensionConnectionConfigurationMigrationOperations.Up(migrationBuilder, "nvarchar(max)");
        }

        /// <summary>
        /// EF Core calls this when reverting past this migration, so it must undo what Up created.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            ExtensionConnectionConfigurationMigrationOperations.Down(migrationBuilder);
        }
    }
}
