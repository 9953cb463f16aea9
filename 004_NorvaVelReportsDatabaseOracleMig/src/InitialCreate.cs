/*
 * Rolls back the initial schema: when Entity Framework Core reverts this migration, Down drops
 * twenty-three tables, one DropTable call each, in a fixed order.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace NorvaVel.Reports.Database.Oracle.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The calls run in the listed order. A database refuses to drop a table that another
            // table's foreign key still references, so a referencing table must stay ahead of any
            // table it points at.
            migrationBuilder.DropTable(
                name: "APIKeys");

            migrationBuilder.DropTable(
                name: "AspNetRoleClaims");

            migrationBuilder.DropTable(
                name: "AspNetUserClaims");

            migrationBuilder.DropTable(
                name: "AspNetUserLogins");

            migrationBuilder.DropTable(
                name: "AspNetUserRoles");

            migrationBuilder.DropTable(
                name: "AspNetUserTokens");

            migrationBuilder.DropTable(
                name: "Configurations");

            migrationBuilder.DropTable(
                name: "ConnectionPrivate");

            migrationBuilder.DropTable(
                name: "ConnectionProfilesRoles");

            migrationBuilder.DropTable(
                name: "DataStorage");

            migrationBuilder.DropTable(
                name: "EmailProfiles");

            migrationBuilder.DropTable(
                name: "Logs");

            migrationBuilder.DropTable(
                name: "Registrations");

            migrationBuilder.DropTable(
                name: "ReportsSchedulesExecutions");

            migrationBuilder.DropTable(
                name: "Settings");

            migrationBuilder.DropTable(
                name: "UserDefinedFields");

            // AspNetViewRoles and ReportsSchedules are dropped only after ConnectionProfilesRoles
            // and ReportsSchedulesExecutions, which come earlier in the list.
            migrationBuilder.DropTable(
                name: "AspNetViewRoles");

            migrationBuilder.DropTable(
                name: "ReportsSchedules");

            migrationBuilder.DropTable(
                name: "AspNetUsers");

            migrationBuilder.DropTable(
                name: "DefinedFields");

            migrationBuilder.DropTable(
                name: "AspNetRoles");

            migrationBuilder.DropTable(
                name: "ConnectionProfiles");

            // Reports is dropped last, so every table listed before it is already gone at this
            // point.
            migrationBuilder.DropTable(
                name: "Reports");
        }
    }
}
