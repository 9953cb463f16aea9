/*
 * Creates or drops the persistent statistics history step by handing both directions to one shared
 * operations helper.
 */
using NorvaVel.Reports.Database;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace NorvaVel.Reports.Database.Migrations.MSSQL
{
    [DbContext(typeof(WebReportsDatabaseContext))]
    [Migration("20260728170000_AddPersistentStatisticsHistory")]
    public class AddPersistentStatisticsHistory : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            PersistentStatisticsMigrationOperations.Up(migrationBuilder);
        }

        /// <summary>
        /// EF Core calls this when reverting past this migration; it must reverse what Up built.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            PersistentStatisticsMigrationOperations.Down(migrationBuilder);
        }
    }
}
