/*
 * Adds a nullable integer PermissionMask column to APIKeys on upgrade and removes it on rollback,
 * so Up and Down are exact inverses.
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
    [Migration("20260710150000_AddApiKeyPermissionMask")]
    public partial class AddApiKeyPermissionMask : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // With no default value, every existing API key row starts with NULL in the new
            // column.
            migrationBuilder.AddColumn<int>(
                name: "PermissionMask",
                table: "APIKeys",
                type: "NUMBER(10)",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any stored masks.
            migrationBuilder.DropColumn(
                name: "PermissionMask",
                table: "APIKeys");
        }
    }
}
