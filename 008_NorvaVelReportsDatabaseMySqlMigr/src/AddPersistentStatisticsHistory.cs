/*
 * Applies and reverts the persistent statistics history schema by forwarding the builder to
 * PersistentStatisticsMigrationOperations, with no MySQL-specific arguments.
 */
using NorvaVel.Reports.Database.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace NorvaVel.Reports.Database.MySql.Migrations;

/// <summary>
/// EF Core orders migrations by the ID in the Migration attribute, so its timestamp prefix fixes
/// this migration's place in the sequence.
/// </summary>
[DbContext(typeof(WebReportsDatabaseContext))]
[Migration("20260728170000_AddPersistentStatisticsHistory")]
public class AddPersistentStatisticsHistory : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        PersistentStatisticsMigrationOperations.Up(migrationBuilder);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        PersistentStatisticsMigrationOperations.Down(migrationBuilder);
    }
}
