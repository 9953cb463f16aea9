/*
 * Adds and removes the nullable ResultDataBytes column on StatisticsReportActivities.
 */
using NorvaVel.Reports.Database.Entities;
using Microsoft.EntityFrameworkCore.Migrations;

namespace NorvaVel.Reports.Database.Migrations;

public static class StatisticsActivityResultDataSizeMigrationOperations
{
    public static void Up(MigrationBuilder migrationBuilder)
    {
        // nameof ties the column name to the property, and nullable lets existing rows take null
        // without a default value.
        migrationBuilder.AddColumn<long>(
            nameof(StatisticsReportActivity.ResultDataBytes),
            "StatisticsReportActivities",
            nullable: true);
    }

    public static void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the column discards any result sizes already stored.
        migrationBuilder.DropColumn(
            nameof(StatisticsReportActivity.ResultDataBytes),
            "StatisticsReportActivities");
    }
}
