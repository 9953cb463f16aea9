using System.Data.Common;
using NorvaVel.Reports.Database;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace SolriLor
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        /// <summary>
        /// DatabaseType picks the provider, exactly as written: "MYSQL", "ORACLE", anything else
        /// SQL Server. Each provider's migrations live in an assembly of their own, which
        /// MigrationsAssembly names.
        /// </summary>
        public void ConfigureServices(IServiceCollection services)
        {
            string connectionString = Configuration.GetConnectionString("DefaultConnection");
            services.AddDbContext<WebReportsDatabaseContext>(options =>
            {
                switch (Configuration["DatabaseType"])
                {
                    case "MYSQL":
                        options.UseMySQL(connectionString, mysql => mysql.MigrationsAssembly("NorvaVel.Reports.Database.MySqlMigrations"))
                            .AddInterceptors(new MigrationLockTimeoutInterceptor());
                        break;
                    case "ORACLE":
                        options.UseOracle(connectionString, oracle => oracle.MigrationsAssembly("NorvaVel.Reports.Database.OracleMigrations"));
                        break;
                    default:
                        options.UseSqlServer(connectionString, sql => sql.MigrationsAssembly("NorvaVel.Reports.Database.Migration"));
                        break;
                }
            });
        }

        public void Configure(IApplicationBuilder app)
        {
        }

        /// <summary>
        /// MySql.EntityFrameworkCore takes the migrations lock with GET_LOCK(name, -1) and casts the
        /// answer to Int64. MariaDB answers NULL to a negative timeout and an Int32 to a positive
        /// one, so Migrate() would fail before any migration runs: the lock is asked for with an
        /// hour's timeout and its answer handed on as Int64.
        /// </summary>
        private sealed class MigrationLockTimeoutInterceptor : DbCommandInterceptor
        {
            public override DbCommand CommandInitialized(CommandEndEventData eventData, DbCommand result)
            {
                result.CommandText = result.CommandText.Replace("GET_LOCK('__EFMigrationsLock',-1)", "GET_LOCK('__EFMigrationsLock',3600)");
                return result;
            }

            public override object ScalarExecuted(DbCommand command, CommandExecutedEventData eventData, object result)
                => command.CommandText.Contains("GET_LOCK(") ? Convert.ToInt64(result) : result;
        }
    }
}
