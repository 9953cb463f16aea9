/*
 * Adds a nullable int PermissionMask column to the APIKeys table when applied and drops it on
 * rollback, as a migration of WebReportsDatabaseContext.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace NorvaVel.Reports.Database.MySql.Migrations;

[DbContext(typeof(WebReportsDatabaseContext))]
[Migration("20260710150000_AddApiKeyPermissionMask")]
public class AddApiKeyPermissionMask : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The column is nullable, so existing APIKeys rows get NULL and the upgrade needs no
        // default value.
        migrationBuilder.AddColumn<int>(
            name: "PermissionMask",
            table: "APIKeys",
            type: "int",
            nullable: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(
            name: "PermissionMask",
            table: "APIKeys");
    }
}
