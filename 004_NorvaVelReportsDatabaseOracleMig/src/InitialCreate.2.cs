#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace NorvaVel.Reports.Database.Oracle.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
    }
}
