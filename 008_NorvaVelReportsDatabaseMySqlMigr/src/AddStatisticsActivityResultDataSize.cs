/*
 * Adds and removes the statistics activity result data size schema by delegating both directions
 * to StatisticsActivityResultDataSizeMigrationOperations.
 */
using NorvaVel.Reports.Database.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace NorvaVel.Reports.Database.MySql.Migrations;

[DbContext(typeof(WebReportsDatabaseContext))]
[Migration("20260731170000_AddStatisticsActivityResultDataSize")]
public class AddStatisticsActivityResultDataSize : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Only the builder is passed, so the helper itself decides the column types for this
        // provider.
        StatisticsActivityResultDataSizeMigrationOperations.Up(migrationBuilder);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        StatisticsActivityResultDataSizeMigrationOperations.Down(migrationBuilder);
    }
}
