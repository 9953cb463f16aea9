/*
 * Adds or removes the installed-extensions step by delegating Up and Down to a shared operations
 * helper; unlike its neighbours, it passes no column type.
 */
using NorvaVel.Reports.Database;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace NorvaVel.Reports.Database.Migrations.MSSQL
{
    /// <summary>
    /// EF Core orders migrations by this id string, not by class name.
    /// </summary>
    [DbContext(typeof(WebReportsDatabaseContext))]
    [Migration("20260814120000_AddInstalledExtensions")]
    public sealed class AddInstalledExtensions : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            InstalledExtensionMigrationOperations.Up(migrationBuilder);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            InstalledExtensionMigrationOperations.Down(migrationBuilder);
        }
    }
}
