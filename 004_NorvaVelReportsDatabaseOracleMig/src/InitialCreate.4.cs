using Microsoft.EntityFrameworkCore.Migrations;
using Oracle.EntityFrameworkCore.Metadata;

#nullable disable

namespace NorvaVel.Reports.Database.Oracle.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Join table linking users to defined fields; each pair appears at most once because
            // both columns form the composite primary key.
            migrationBuilder.CreateTable(
                name: "UserDefinedFields",
                columns: table => new
                {
                    DefinedFieldId = table.Column<int>(type: "NUMBER(10)", nullable: false),
                    UserId = table.Column<string>(type: "NVARCHAR2(450)", nullable: false)
                },
                constraints: table =>
                {
                    // Key order puts DefinedFieldId first, so lookups by field alone can use the
                    // key index while lookups by user alone cannot.
                    table.PrimaryKey("PK_UserDefinedFields", x => new { x.DefinedFieldId, x.UserId });
                    // Deleting a user or a defined field removes its link rows, so no orphaned
                    // links remain.
                    table.ForeignKey(
                        name: "FK_UserDefinedFields_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_UserDefinedFields_DefinedFields_DefinedFieldId",
                        column: x => x.DefinedFieldId,
                        principalTable: "DefinedFields",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

        }
    }
}
