/*
 * Defines an EF Core migration for WebReportsDatabaseContext whose apply and revert steps both
 * delegate to the shared InstalledExtensionMigrationOperations helper.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace NorvaVel.Reports.Database.Migrations.Oracle;

/// <summary>
/// EF Core applies migrations in order of the ID string in the Migration attribute below.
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
