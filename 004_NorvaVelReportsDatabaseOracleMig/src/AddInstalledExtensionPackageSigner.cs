/*
 * Runs the shared installed-extension signer operations against the Oracle context and forwards
 * both upgrade and rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Database.Migrations;

#nullable disable

namespace NorvaVel.Reports.Database.Oracle.Migrations
{
    [DbContext(typeof(WebReportsDatabaseContext))]
    [Migration("20260831170000_AddInstalledExtensionPackageSigner")]
    public sealed partial class AddInstalledExtensionPackageSigner : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Unlike the extension configuration migrations, this call passes only the builder and
            // no type name.
            InstalledExtensionSignerMigrationOperations.Up(migrationBuilder);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rollback goes through the same shared class.
            InstalledExtensionSignerMigrationOperations.Down(migrationBuilder);
        }
    }
}
