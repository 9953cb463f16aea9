/*
 * Registers an EF Core migration for WebReportsDatabaseContext whose upgrade and rollback both
 * hand the MigrationBuilder to InstalledExtensionMigrationOperations, so the schema steps
 * themselves live there.
 */
using NorvaVel.Reports.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace NorvaVel.Reports.Database.Migrations.MySql;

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
