using NorvaVel.Reports.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace NorvaVel.Reports.Database.MySql.Migrations
{
    [DbContext(typeof(WebReportsDatabaseContext))]
    [Migration("20220809151409_InitialCreateMySql")]
    public partial class InitialCreateMySql : Migration
    {
    }
}
