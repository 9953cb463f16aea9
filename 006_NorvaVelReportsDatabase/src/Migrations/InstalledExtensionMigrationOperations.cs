/*
 * Defines the installed-extension schema in two forms. Up and Down create and drop the
 * InstalledExtensions table, keyed by ExtensionId. Configure maps the InstalledExtension entity
 * onto that table using the same column lengths. The mapping also includes
 * PackageSignerThumbprint, which this table creation leaves out and a separate migration adds
 * later, so model and database match only after both migrations have run.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;
using NorvaVel.Reports.Database.Entities;

namespace NorvaVel.Reports.Database.Migrations;

public static class InstalledExtensionMigrationOperations
{
    public static void Up(MigrationBuilder migrationBuilder)
    {
        // Each length limit here must stay equal to the HasMaxLength value in Configure. The date
        // and flag columns get no length and no explicit nullable argument.
        migrationBuilder.CreateTable(
            name: "InstalledExtensions",
            columns: table => new
            {
                ExtensionId = table.Column<string>(maxLength: 100, nullable: false),
                DisplayName = table.Column<string>(maxLength: 250, nullable: false),
                InstalledVersion = table.Column<string>(maxLength: 50, nullable: false),
                State = table.Column<string>(maxLength: 40, nullable: false),
                PackageSha256 = table.Column<string>(maxLength: 64, nullable: false),
                InstalledAtUtc = table.Column<DateTime>(),
                UpdatedAtUtc = table.Column<DateTime>(),
                InstalledBy = table.Column<string>(maxLength: 450, nullable: true),
                RestartRequired = table.Column<bool>(),
                LastError = table.Column<string>(maxLength: 2000, nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_InstalledExtensions", item => item.ExtensionId));
    }

    public static void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the table also deletes every stored row and any column added to it afterward,
        // such as the signer thumbprint.
        migrationBuilder.DropTable(name: "InstalledExtensions");
    }
}

public static class InstalledExtensionModelSnapshot
{
    public static void Configure(ModelBuilder modelBuilder)
    {
        _ = modelBuilder.Entity<InstalledExtension>(entity =>
        {
            _ = entity.ToTable("InstalledExtensions");
            _ = entity.HasKey(item => item.ExtensionId);
            _ = entity.Property(item => item.ExtensionId).HasMaxLength(100).IsRequired();
            _ = entity.Property(item => item.DisplayName).HasMaxLength(250).IsRequired();
            _ = entity.Property(item => item.InstalledVersion).HasMaxLength(50).IsRequired();
            _ = entity.Property(item => item.State).HasMaxLength(40).IsRequired();
            _ = entity.Property(item => item.PackageSha256).HasMaxLength(64).IsRequired();
            // This property is not marked required and is absent from Up above. It maps the
            // nullable column added by the signer migration.
            _ = entity.Property(item => item.PackageSignerThumbprint).HasMaxLength(40);
            _ = entity.Property(item => item.InstalledAtUtc);
            _ = entity.Property(item => item.UpdatedAtUtc);
            _ = entity.Property(item => item.InstalledBy).HasMaxLength(450);
            _ = entity.Property(item => item.RestartRequired);
            _ = entity.Property(item => item.LastError).HasMaxLength(2000);
        });
    }
}
