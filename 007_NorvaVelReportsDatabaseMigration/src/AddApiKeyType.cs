using NorvaVel.Reports.Database;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace NorvaVel.Reports.Database.Migrations.MSSQL
{
    /// <summary>
    /// Task 50.5 — API key type discriminator (<c>"scoped"</c> user token vs.
    /// <c>"system_admin"</c> evaluator). The column is added as nullable without
    /// a default.
    /// </summary>
    [DbContext(typeof(WebReportsDatabaseContext))]
    [Migration("20260710150001_AddApiKeyType")]
    public class AddApiKeyType : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Stored as int, nullable, no default, so keys created before this migration read NULL
            // for KeyType.
            migrationBuilder.AddColumn<int>(
                name: "KeyType",
                table: "APIKeys",
                type: "int",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down removes the column and every stored key type; its migration ID sorts it
            // directly after AddApiKeyPermissionMask.
            migrationBuilder.DropColumn(
                name: "KeyType",
                table: "APIKeys");
        }
    }
}
