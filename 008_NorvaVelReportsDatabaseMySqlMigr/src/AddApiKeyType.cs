/*
 * Adds a nullable int KeyType column to the APIKeys table when applied and drops it again on
 * rollback, as a WebReportsDatabaseContext migration.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace NorvaVel.Reports.Database.MySql.Migrations;

[DbContext(typeof(WebReportsDatabaseContext))]
[Migration("20260710150001_AddApiKeyType")]
public class AddApiKeyType : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<int>(
            name: "KeyType",
            table: "APIKeys",
            type: "int",
            nullable: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the column discards any stored key type values, so Down only reverses Up.
        migrationBuilder.DropColumn(
            name: "KeyType",
            table: "APIKeys");
    }
}
