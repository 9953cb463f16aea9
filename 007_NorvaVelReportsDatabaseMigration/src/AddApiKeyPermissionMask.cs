using NorvaVel.Reports.Database;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace NorvaVel.Reports.Database.Migrations.MSSQL
{
    /// <summary>
    /// Task 50.3 — API key permission mask. Persists the APIKey's allowed surface
    /// area (REST scope families, MCP tool families, capability flags) as a single
    /// integer bitmask. The column is added as nullable without a default.
    /// </summary>
    [DbContext(typeof(WebReportsDatabaseContext))]
    [Migration("20260710150000_AddApiKeyPermissionMask")]
    public class AddApiKeyPermissionMask : Migration
    {
        /// <summary>
        /// Runs after the earlier APIKeys schema, so the table already holds rows when this column
        /// arrives.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default: every existing key reads NULL here, and code reading
            // PermissionMask must handle NULL as well as any int.
            migrationBuilder.AddColumn<int>(
                name: "PermissionMask",
                table: "APIKeys",
                type: "int",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored mask; a later Up brings it back as NULL
            // for all rows.
            migrationBuilder.DropColumn(
                name: "PermissionMask",
                table: "APIKeys");
        }
    }
}
