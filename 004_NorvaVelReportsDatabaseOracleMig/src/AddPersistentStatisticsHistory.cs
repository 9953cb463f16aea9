/*
 * Adds the persistent statistics history change to the Oracle chain by passing Up and Down to a
 * shared operations class.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Database.Migrations;

#nullable disable

namespace NorvaVel.Reports.Database.Oracle.Migrations
{
    [DbContext(typeof(WebReportsDatabaseContext))]
    [Migration("20260728170000_AddPersistentStatisticsHistory")]
    public partial class AddPersistentStatisticsHistory : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Its Migration identifier sorts before those of the extension migrations, so EF Core
            // applies it ahead of them whatever the file order.
            PersistentStatisticsMigrationOperations.Up(migrationBuilder);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            PersistentStatisticsMigrationOperations.Down(migrationBuilder);
        }
    }
}
