using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace NorvaVel.Reports.Database.MySql.Migrations
{
    public partial class InitialCreateMySql : Migration
    {
        /// <summary>
        /// Reverses the initial create by dropping every table it made. The order matters: each
        /// table is dropped before any table it links to, so a referenced table never goes while
        /// rows or keys still point at it. Tables added later must be placed to keep that order.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // These tables hold no links that other tables depend on, so they are dropped first.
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

            // From here on, each table is dropped only after the tables that link to it.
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

            migrationBuilder.DropTable(
                name: "Reports");
        }
    }
}
