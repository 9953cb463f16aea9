/*
 * Adds a required RoleMappingsJson column to ExtensionConfigurations and drops it in Down;
 * existing rows are filled with an empty JSON object.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace NorvaVel.Reports.Database.Migrations;

public static class ExtensionRoleMappingConfigurationMigrationOperations
{
    public static void Up(MigrationBuilder migrationBuilder, string jsonColumnType)
    {
        // Any other provider name, including other MySQL providers, uses the literal default.
        var isMySql = migrationBuilder.ActiveProvider == "MySql.EntityFrameworkCore";

        // The literal and SQL defaults are mutually exclusive; MySQL gets the value as a
        // parenthesised expression instead of a plain literal.
        migrationBuilder.AddColumn<string>(
            name: "RoleMappingsJson",
            table: "ExtensionConfigurations",
            type: jsonColumnType,
            nullable: false,
            defaultValue: isMySql ? null : "{}",
            defaultValueSql: isMySql ? "('{}')" : null);
    }

    public static void Down(MigrationBuilder migrationBuilder) => migrationBuilder.DropColumn("RoleMappingsJson", "ExtensionConfigurations");
}
