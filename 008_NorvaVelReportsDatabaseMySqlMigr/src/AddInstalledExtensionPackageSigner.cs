/*
 * Adds and removes the installed extension package signer schema by forwarding the migration
 * builder to InstalledExtensionSignerMigrationOperations for both directions.
 */
using NorvaVel.Reports.Database.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace NorvaVel.Reports.Database.MySql.Migrations;

[DbContext(typeof(WebReportsDatabaseContext))]
[Migration("20260831170000_AddInstalledExtensionPackageSigner")]
public sealed class AddInstalledExtensionPackageSigner : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Unlike the configuration migrations, no column type is passed here; the helper receives
        // only the builder.
        InstalledExtensionSignerMigrationOperations.Up(migrationBuilder);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        InstalledExtensionSignerMigrationOperations.Down(migrationBuilder);
    }
}
