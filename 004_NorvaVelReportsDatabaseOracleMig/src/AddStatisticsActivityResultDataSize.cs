/*
 * Forwards the statistics activity result data size change to a shared operations class for both
 * upgrade and rollback against the Oracle context.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Database.Migrations;
#nullable disable

namespace NorvaVel.Reports.Database.Oracle.Migrations
{
    [DbContext(typeof(WebReportsDatabaseContext))]
    [Migration("20260731170000_AddStatisticsActivityResultDataSize")]
    public partial class AddStatisticsActivityResultDataSize : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The identifier sorts after the persistent statistics history migration, so EF Core
            // has already applied that change by the time this runs.
            StatisticsActivityResultDataSizeMigrationOperations.Up(migrationBuilder);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            StatisticsActivityResultDataSizeMigrationOperations.Down(migrationBuilder);
        }
    }
}
