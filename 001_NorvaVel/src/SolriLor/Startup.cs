using System.Data.Common;
using System.Reflection;
using BraneNo.Hubs;
using DevExpress.AspNetCore;
using DevExpress.DashboardAspNetCore;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models.Options;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Services;
using NorvaVel.Reports.Services.Profiles;
using NorvaVel.Reports.Web.Controllers.Base;
using NorvaVel.Reports.Web.Extensions;
using NorvaVel.Reports.Web.Extensions.CustomerModules;
using NorvaVel.Reports.Web.Hubs;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.Negotiate;
using Microsoft.AspNetCore.Authentication.OAuth;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;
using Serilog.Configuration;
using Serilog.Events;
using Serilog.Sinks.MSSqlServer;
using Serilog.Sinks.Oracle;
using AuthenticationOptions = NorvaVel.Reports.Core.Models.Options.AuthenticationOptions;

namespace SolriLor
{
    public class Startup
    {
        /// <summary>
        /// Picks the scheme per request: /extapi is authenticated by API key, a request with a
        /// UserToken header to an action that binds the API user by that token, everything else by
        /// the Identity cookie, or by Negotiate when Authentication:Method is Windows.
        /// </summary>
        private const string RequestScheme = "WebReports";

        /// <summary>
        /// Builds the main application logger (Log.Logger), which replaces the bootstrap logger of
        /// Program once the host is built.
        /// </summary>
        public Startup(IConfiguration configuration, IWebHostEnvironment environment)
        {
            Configuration = configuration;
            HostEnvironment = environment;
            Log.Logger = CreateLogger();
        }

        public IConfiguration Configuration { get; }

        public IWebHostEnvironment HostEnvironment { get; }

        /// <summary>
        /// ConnectionStrings:DefaultConnection, read as DataStoragesService reads it: when
        /// EncryptedConnection is true it is stored encrypted with CompanyID + LicenseKey.
        /// </summary>
        private string ConnectionString
        {
            get
            {
                string connectionString = Configuration.GetConnectionString("DefaultConnection");
                return Convert.ToBoolean(Configuration["EncryptedConnection"]) ? Decrypt(connectionString) : connectionString;
            }
        }

        public void ConfigureServices(IServiceCollection services)
        {
            services.AddDbContext<WebReportsDatabaseContext>(ConfigureDatabase);

            var authentication = Configuration.GetSection(AuthenticationOptions.SECTION_NAME).Get<AuthenticationOptions>() ?? new AuthenticationOptions { Method = "Default" };
            services.AddIdentity<IdentityUser, IdentityRole>(options =>
                {
                    options.Lockout.MaxFailedAccessAttempts = authentication.MaxFailedAccessAttempts;
                    options.Lockout.DefaultLockoutTimeSpan = TimeSpan.FromMinutes(authentication.LockoutTime);
                })
                .AddEntityFrameworkStores<WebReportsDatabaseContext>()
                .AddDefaultTokenProviders();
            services.Configure<DataProtectionTokenProviderOptions>(options => options.TokenLifespan = TimeSpan.FromHours(authentication.PasswordResetTokenLifetimeHours));
            services.ConfigureApplicationCookie(options =>
            {
                options.LoginPath = "/Login";
                options.LogoutPath = "/Logout";
                options.AccessDeniedPath = authentication.IsOkta ? "/OKTAPermissionDenied" : "/Home/PermissionDenied";
            });
            ConfigureAuthentication(services, authentication);

            services.AddSingleton<IAuthorizationPolicyProvider, ExtensionAuthorizationPolicyProvider>();
            services.AddScoped<IAuthorizationHandler, ExtensionAccessHandler>();
            services.AddScoped<IAuthorizationHandler, ExtensionPermissionHandler>();

            // Extension packages are discovered, verified and registered before MVC, so their
            // assemblies join the application parts below.
            ExtensionBootstrapResult extensions = WebReportsExtensionBootstrapper.Configure(services, Configuration, HostEnvironment,
                typeof(Startup).Assembly.GetName().Version, CreateDatabase);

            services.AddControllersWithViews()
                .AddJsonOptions(options => options.JsonSerializerOptions.PropertyNamingPolicy = null)
                .ConfigureApplicationPartManager(manager =>
                {
                    // Compiled views are found through CompiledRazorAssemblyPart: the program's own
                    // [RazorCompiledItem] list, and each extension's through its part factory.
                    if (!manager.ApplicationParts.OfType<CompiledRazorAssemblyPart>().Any(part => part.Assembly == typeof(Startup).Assembly))
                        manager.ApplicationParts.Add(new CompiledRazorAssemblyPart(typeof(Startup).Assembly));
                    foreach (Assembly assembly in extensions.ApplicationPartAssemblies)
                    {
                        foreach (ApplicationPart part in ApplicationPartFactory.GetApplicationPartFactory(assembly).GetApplicationParts(assembly))
                            manager.ApplicationParts.Add(part);
                    }
                });
            // Pages that may be framed get their frame-ancestors from the IFRAME settings (Configure),
            // so the antiforgery X-Frame-Options: SAMEORIGIN is left out.
            services.AddAntiforgery(options => options.SuppressXFrameOptionsHeader = true);
            // The API actions check ModelState themselves ("Model Invalid"), so [ApiController] does not answer 400 first.
            services.Configure<ApiBehaviorOptions>(options => options.SuppressModelStateInvalidFilter = true);
            services.AddSignalR().AddJsonProtocol(options => options.PayloadSerializerOptions.PropertyNamingPolicy = null);
            services.AddMemoryCache();
            services.AddHttpContextAccessor();
            services.AddSingleton(serviceProvider => AutoMapperConfiguration.Create(serviceProvider.GetRequiredService<ILoggerFactory>()));
            services.AddDevExpressControls();

            // The CORS origins are read per request, so a change saved in the settings applies
            // without a restart.
            services.AddCors();
            services.AddOptions<CorsOptions>().Configure<IOptionsMonitor<CORSConfigurationOptions>>((cors, hosts) => cors.AddDefaultPolicy(policy => policy
                .SetIsOriginAllowed(origin => SplitHosts(hosts.CurrentValue.AllowedHosts).Any(host => string.Equals(host.TrimEnd('/'), origin, StringComparison.OrdinalIgnoreCase)))
                .AllowAnyHeader()
                .AllowAnyMethod()
                .AllowCredentials()));

            // Validators are registered as their own types; controllers run them and add the result
            // to ModelState themselves.
            services.AddWRDependencyInjectionServices(Configuration);
        }

        public void Configure(IApplicationBuilder app)
        {
            app.Use(async (context, next) =>
            {
                var iframe = context.RequestServices.GetRequiredService<IOptionsMonitor<IFRAMEConfigurationOptions>>().CurrentValue;
                if (iframe.Enabled)
                    context.Response.Headers.ContentSecurityPolicy = "frame-ancestors 'self' " + string.Join(' ', SplitHosts(iframe.AllowedHosts));
                else
                    context.Response.Headers.XFrameOptions = "SAMEORIGIN";
                await next();
            });
            app.UseStaticFiles();
            app.UseWebReportsExtensionAssets();
            app.UseRouting();
            app.UseCors();
            app.UseAuthentication();
            app.UseWebReportsExtensionAuthorization();
            app.UseAuthorization();
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapHub<ReportCompletedHub>("/hubs/reportCompleted");
                endpoints.MapHub<UserPresenceHub>("/hubs/userPresence");
                endpoints.MapDashboardRoute("api/dashboard", "DefaultDashboard");
                endpoints.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");
            });
        }

        /// <summary>
        /// DatabaseType picks the provider, exactly as written: "MYSQL", "ORACLE", anything else
        /// SQL Server. Each provider's migrations live in an assembly of their own, which
        /// MigrationsAssembly names.
        /// </summary>
        private void ConfigureDatabase(DbContextOptionsBuilder options)
        {
            string connectionString = ConnectionString;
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
        }

        /// <summary>
        /// The extension host reads its stored trust and entitlement snapshots through this
        /// context while services are still being registered.
        /// </summary>
        private WebReportsDatabaseContext CreateDatabase()
        {
            var options = new DbContextOptionsBuilder<WebReportsDatabaseContext>();
            ConfigureDatabase(options);
            return new WebReportsDatabaseContext(options.Options);
        }

        private void ConfigureAuthentication(IServiceCollection services, AuthenticationOptions authentication)
        {
            // AddIdentity set the Identity cookie as default; the request scheme takes its place
            // and forwards to the scheme the request needs.
            AuthenticationBuilder builder = services.AddAuthentication(options =>
                {
                    options.DefaultScheme = RequestScheme;
                    options.DefaultAuthenticateScheme = RequestScheme;
                    options.DefaultChallengeScheme = RequestScheme;
                    options.DefaultForbidScheme = RequestScheme;
                })
                .AddPolicyScheme(RequestScheme, RequestScheme, options => options.ForwardDefaultSelector = context =>
                    context.Request.Path.StartsWithSegments("/extapi") ? ApiKeyAuthenticationHandler.SchemeName
                    : context.Request.Headers.ContainsKey("UserToken") && context.GetEndpoint()?.Metadata.GetMetadata<BindApiUserClaimsFilterAttribute>() != null ? BindApiUserClaimsFilterAttribute.SchemeName
                    : authentication.IsLDAP ? NegotiateDefaults.AuthenticationScheme
                    : IdentityConstants.ApplicationScheme)
                .AddScheme<AuthenticationSchemeOptions, ApiKeyAuthenticationHandler>(ApiKeyAuthenticationHandler.SchemeName, null)
                .AddScheme<AuthenticationSchemeOptions, BindApiUserClaimsFilterAttribute.Handler>(BindApiUserClaimsFilterAttribute.SchemeName, null)
                // "Cookies" is signed out on every logout and is the Okta sign-in scheme.
                .AddCookie();

            if (authentication.IsLDAP)
            {
                builder.AddNegotiate();
                services.AddScoped<IClaimsTransformation, WindowsAuthenticationClaimsTransformation>();
            }

            if (authentication.IsOkta)
            {
                builder.AddOpenIdConnect("OpenIdConnect", options =>
                {
                    options.SignInScheme = CookieAuthenticationDefaults.AuthenticationScheme;
                    options.ResponseType = "code";
                    options.Scope.Add("email");
                    options.GetClaimsFromUserInfoEndpoint = true;
                    // OktaClaimsTransformation reads the ID token's claims by their own names (sub, email, name).
                    options.MapInboundClaims = false;
                    options.SaveTokens = true;
                    options.Events.OnUserInformationReceived = context =>
                    {
                        OktaClaimsTransformation.Transform(context);
                        return Task.CompletedTask;
                    };
                    options.Events.OnRemoteFailure = context =>
                    {
                        context.Response.Redirect("/OKTAPermissionDenied");
                        context.HandleResponse();
                        return Task.CompletedTask;
                    };
                });
                // The Okta settings may be stored encrypted; they are read decrypted when the
                // handler is first used.
                services.AddOptions<OpenIdConnectOptions>("OpenIdConnect").Configure<IServiceScopeFactory>((options, scopeFactory) =>
                {
                    using IServiceScope scope = scopeFactory.CreateScope();
                    OktaOptions okta = scope.ServiceProvider.GetRequiredService<IDecryptOktaOptionsService>().Decrypt().Value;
                    options.Authority = okta.OktaDomain?.TrimEnd('/') + "/oauth2/default";
                    options.BackchannelHttpHandler = TrustedCertificateHandler.Create(okta.TrustedCertificate);
                    options.ClientId = okta.ClientId;
                    options.ClientSecret = okta.ClientSecret;
                });
            }

            if (authentication.IsCAIA || authentication.IsOIDC)
            {
                // The CAIA section holds the same endpoint and client names as the OIDC one.
                OIDCOptions oauth = Configuration.GetSection(authentication.IsOIDC ? OIDCOptions.SECTION_NAME : CAIAOptions.SECTION_NAME).Get<OIDCOptions>() ?? new OIDCOptions();
                builder.AddOAuth(OAuthDefaults.DisplayName, options =>
                {
                    options.SignInScheme = IdentityConstants.ApplicationScheme;
                    options.AuthorizationEndpoint = oauth.AuthorizationEndpoint;
                    options.TokenEndpoint = oauth.TokenEndpoint;
                    options.UserInformationEndpoint = oauth.UserInformationEndpoint;
                    // Callback may be given as a path or as the full redirect URL.
                    options.CallbackPath = new Uri(new Uri("http://localhost"), oauth.Callback ?? "/signin-oauth").AbsolutePath;
                    options.ClientId = oauth.Encrypted ? Decrypt(oauth.ClientId) : oauth.ClientId;
                    options.ClientSecret = oauth.Encrypted ? Decrypt(oauth.ClientSecret) : oauth.ClientSecret;
                    if (authentication.IsOIDC)
                    {
                        options.Scope.Add("openid");
                        options.Scope.Add("profile");
                        options.Scope.Add("email");
                    }
                    options.SaveTokens = true;
                    options.Events.OnCreatingTicket = context => OAuthClaimsTransformation.Transform(context, oauth.Admin, authentication.IsOIDC ? oauth : null);
                    options.Events.OnRemoteFailure = context =>
                    {
                        context.Response.Redirect("/Home/PermissionDenied");
                        context.HandleResponse();
                        return Task.CompletedTask;
                    };
                });
            }
        }

        /// <summary>
        /// The database sink follows DatabaseType as LoggingConfiguration and
        /// LoggingConfigurationOracle describe it; MySQL writes the Oracle columns. It takes the
        /// application events, which are written at Warning.
        /// </summary>
        private Serilog.Core.Logger CreateLogger()
        {
            LoggerConfiguration logger = new LoggerConfiguration()
                .ReadFrom.Configuration(Configuration)
                .Enrich.FromLogContext();
            switch (Configuration["DatabaseType"])
            {
                case "MYSQL":
                    logger = logger.WriteTo.Sink(new MySqlSink(ConnectionString, "Logs", new LoggingConfigurationOracle().GetOracleSinkColumnOptions()),
                        new BatchingOptions(), LogEventLevel.Warning);
                    break;
                case "ORACLE":
                    logger = logger.WriteTo.Sink(new OracleSink(ConnectionString, "Logs", new LoggingConfigurationOracle().GetOracleSinkColumnOptions()),
                        new BatchingOptions(), LogEventLevel.Warning);
                    break;
                default:
                    var sql = new LoggingConfiguration();
                    logger = logger.WriteTo.MSSqlServer(ConnectionString, sql.GetSqlSinkOptions(),
                        restrictedToMinimumLevel: LogEventLevel.Warning, columnOptions: sql.GetSqlSinkColumnOptions());
                    break;
            }
            return logger.CreateLogger();
        }

        /// <summary>
        /// Settings stored encrypted use the key CompanyID + LicenseKey of the Registration section.
        /// </summary>
        private string Decrypt(string value)
        {
            return new EncryptionService(null, null, null).Decrypt(value, Configuration["Registration:CompanyID"] + Configuration["Registration:LicenseKey"]);
        }

        private static string[] SplitHosts(string hosts)
        {
            return (hosts ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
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
