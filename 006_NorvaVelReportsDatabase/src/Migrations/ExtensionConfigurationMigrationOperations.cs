/*
 * Creates and drops the ExtensionConfigurations table and describes the matching EF Core entity,
 * with the JSON column type passed in by the caller. Up builds the first set of columns. Configure
 * describes the entity after the ConnectionsJson and RoleMappingsJson columns have also been
 * added, so the model matches the database only once those column operations have run after Up.
 */
using System;
using NorvaVel.Reports.Database.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

namespace NorvaVel.Reports.Database.Migrations;

public static class ExtensionConfigurationMigrationOperations
{
    /// <summary>
    /// The ConnectionsJson and RoleMappingsJson operations add columns to this table, so this must
    /// run before either of them.
    /// </summary>
    public static void Up(MigrationBuilder migrationBuilder, string settingsJsonColumnType)
    {
        migrationBuilder.CreateTable(
            name: "ExtensionConfigurations",
            columns: table => new
            {
                ExtensionId = table.Column<string>(nullable: false, maxLength: 100),
                SettingsSchemaVersion = table.Column<int>(nullable: false),
                SettingsJson = table.Column<string>(type: settingsJsonColumnType, nullable: false),
                UpdatedAtUtc = table.Column<DateTime>(nullable: false),
                UpdatedBy = table.Column<string>(nullable: true, maxLength: 450),
                Revision = table.Column<string>(nullable: false, maxLength: 36),
            },
            constraints: table => table.PrimaryKey("PK_ExtensionConfigurations", item => item.ExtensionId));
    }

    /// <summary>
    /// Dropping the table also removes any columns added to it afterwards, so this undoes the two
    /// column operations as well.
    /// </summary>
    public static void Down(MigrationBuilder migrationBuilder) => migrationBuilder.DropTable("ExtensionConfigurations");
}

public static class ExtensionConfigurationModelSnapshot
{
    /// <summary>
    /// Pass the same column type given to Up and to the column operations, or the model and the
    /// created columns will differ; all three JSON properties use it.
    /// </summary>
    public static void Configure(ModelBuilder modelBuilder, string settingsJsonColumnType)
    {
        modelBuilder.Entity<ExtensionConfiguration>(entity =>
        {
            entity.ToTable("ExtensionConfigurations");
            entity.HasKey(configuration => configuration.ExtensionId);
            entity.Property(configuration => configuration.ExtensionId).HasMaxLength(100).IsRequired();
            entity.Property(configuration => configuration.SettingsSchemaVersion);
            entity.Property(configuration => configuration.SettingsJson).HasColumnType(settingsJsonColumnType).IsRequired();
            entity.Property(configuration => configuration.ConnectionsJson).HasColumnType(settingsJsonColumnType).IsRequired();
            entity.Property(configuration => configuration.RoleMappingsJson).HasColumnType(settingsJsonColumnType).IsRequired();
            entity.Property(configuration => configuration.UpdatedAtUtc);
            entity.Property(configuration => configuration.UpdatedBy).HasMaxLength(450);
            // As a concurrency token, the loaded Revision goes into the WHERE clause of EF updates
            // and deletes; if another writer changed it, no row matches and SaveChanges throws
            // DbUpdateConcurrencyException.
            entity.Property(configuration => configuration.Revision).HasMaxLength(36).IsRequired().IsConcurrencyToken();
        });
    }
}
