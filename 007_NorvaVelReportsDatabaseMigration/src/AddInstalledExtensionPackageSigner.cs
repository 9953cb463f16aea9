using NorvaVel.Reports.Database;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace NorvaVel.Reports.Database.Migrations.MSSQL
{
    /// <summary>
    /// Task 54.3.4 — adds the PackageSignerPublicKeyBase64 column to
    /// InstalledExtension so activation can pin the signer public key that verified
    /// the installed package.
    /// </summary>
    [DbContext(typeof(WebReportsDatabaseContext))]
    [Migration("20260831170000_AddInstalledExtensionPackageSigner")]
    public sealed class AddInstalledExtensionPackageSigner : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Requires the InstalledExtension table from AddInstalledExtensions, whose earlier
            // migration ID guarantees it already exists.
            InstalledExtensionSignerMigrationOperations.Up(migrationBuilder);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down discards every pinned signer key, so previously installed extensions have no
            // recorded signer after rollback.
            InstalledExtensionSignerMigrationOperations.Down(migrationBuilder);
        }
    }
}
