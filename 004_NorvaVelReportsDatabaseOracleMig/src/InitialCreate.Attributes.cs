#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace NorvaVel.Reports.Database.Oracle.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WebReportsDatabaseContext))]
    [Migration("20250707175850_InitialCreate")]
    public partial class InitialCreate : Migration
    {
    }
}
