/*
 * Adds and removes the optional PackageSignerThumbprint column on InstalledExtensions, so it must
 * run after that table exists. Its 40-character limit matches the entity mapping.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;

namespace NorvaVel.Reports.Database.Migrations;

public static class InstalledExtensionSignerMigrationOperations
{
    public static void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<string>(
            name: "PackageSignerThumbprint",
            table: "InstalledExtensions",
            maxLength: 40,
            nullable: true);
    }

    public static void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(name: "PackageSignerThumbprint", table: "InstalledExtensions");
    }
}
