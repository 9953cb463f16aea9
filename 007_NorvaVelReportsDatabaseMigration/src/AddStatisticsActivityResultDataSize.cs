/*
 * Adds or removes the statistics activity result data size change by forwarding Up and Down to one
 * shared operations helper.
 */
using NorvaVel.Reports.Database;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace NorvaVel.Reports.Database.Migrations.MSSQL
{
    /// <summary>
    /// Binds the migration to WebReportsDatabaseContext, so EF Core lists it only for that context.
    /// </summary>
    [DbContext(typeof(WebReportsDatabaseContext))]
    [Migration("20260731170000_AddStatisticsActivityResultDataSize")]
    public class AddStatisticsActivityResultDataSize : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            StatisticsActivityResultDataSizeMigrationOperations.Up(migrationBuilder);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            StatisticsActivityResultDataSizeMigrationOperations.Down(migrationBuilder);
        }
    }
}
