/*
 * Adds a nullable integer KeyType column to APIKeys and drops it on rollback, with the same shape
 * as the PermissionMask migration, whose identifier sorts before this one.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Oracle.EntityFrameworkCore.Metadata;
using NorvaVel.Reports.Database;

#nullable disable

namespace NorvaVel.Reports.Database.Oracle.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WebReportsDatabaseContext))]
    [Migration("20260710150001_AddApiKeyType")]
    public partial class AddApiKeyType : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // NUMBER(10) fits every int value, since int tops out at 2,147,483,647, which is ten
            // digits.
            migrationBuilder.AddColumn<int>(
                name: "KeyType",
                table: "APIKeys",
                type: "NUMBER(10)",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any stored key types are lost on rollback.
            migrationBuilder.DropColumn(
                name: "KeyType",
                table: "APIKeys");
        }
    }
}
