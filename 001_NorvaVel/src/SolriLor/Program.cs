/*
 * Starts the report web host in a fixed sequence of startup phases, logging each phase to a
 * bootstrap Serilog logger and to the global Log. The bootstrap logger writes to the console and,
 * when its directory can be created, to a startup log file. One service scope is shared by
 * database migration, default configuration and seeding, the registration and entitlement
 * refreshes, and extension schema activation. Each phase runs through RunStartupPhase, which logs
 * start, completion or failure and rethrows, so a failure skips the later phases and lands in
 * Main's catch with the current phase name. After startup, a callback sends an optional
 * notification email once the host has started.
 */
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models.Options;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Services.Templates;
using NorvaVel.Reports.Web.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

using Serilog;
using Serilog.Core;

namespace SolriLor
{
    public class Program
    {
        private const string StartupLogFileName = "StartupLog.txt";

        /// <summary>
        /// Every exception is caught here, so a failed start is logged with its phase and then ends
        /// without propagating.
        /// </summary>
        public static void Main(string[] args)
        {
            // The catch block reads this variable, so it must be set before each phase begins for
            // the fatal message to name the right phase.
            var startupPhase = "Bootstrap logger initialization";
            var bootstrapLogger = CreateBootstrapLogger(out var startupFileLogException);
            // Stays true until the bootstrap logger is disposed just before host.Run. The catch
            // and finally blocks check it so a disposed logger is neither written to nor disposed
            // a second time.
            var disposeBootstrapLogger = true;
            Log.Logger = bootstrapLogger;

            try
            {
                Log.Information("WebReports bootstrap logger initialized.");
                // A failed file sink is reported only once the logger exists; the console sink
                // still works.
                if (startupFileLogException != null)
                    Log.Warning(startupFileLogException, "Startup file logging could not be initialized. Console startup logging remains active.");

                startupPhase = "Host build";
                Log.Information("Startup phase starting: {StartupPhase}", startupPhase);
                // A build failure is caught by the outer catch with the phase "Host build".
                IHost host = CreateHostBuilder(args).Build();
                bootstrapLogger.Information("Startup phase completed: {StartupPhase}", startupPhase);

                // init database and other
                Log.Warning($"Web Reports : Starting up... ");
                // Every phase resolves its services from this one scope, so scoped services such
                // as the database context are disposed when it closes, before the host runs.
                using (IServiceScope? serviceScope = host.Services.CreateScope())
                {
                    startupPhase = "Application database initialization";
                    RunStartupPhase(bootstrapLogger, startupPhase, () =>
                    {
                        LogStartupStep(bootstrapLogger, startupPhase, "Resolve database context");
                        WebReportsDatabaseContext applicationDatabase = serviceScope.ServiceProvider.GetRequiredService<WebReportsDatabaseContext>();
                        LogStartupStepCompleted(bootstrapLogger, startupPhase, "Resolve database context");

                        LogStartupStep(bootstrapLogger, startupPhase, "Apply EF Core migrations");
                        // Applies any pending EF Core migrations, creating the database if it does
                        // not exist.
                        applicationDatabase.Database.Migrate();
                        LogStartupStepCompleted(bootstrapLogger, startupPhase, "Apply EF Core migrations");
                    });

                    startupPhase = "Seed data";
                    // The generic overload returns the seeding result; its message is logged only
                    // after every later phase has succeeded.
                    NorvaVel.Reports.Core.Models.Result result = RunStartupPhase(bootstrapLogger, startupPhase, () =>
                    {
                        // Nothing else stores the default settings (reports, branding, email
                        // templates) that the database-backed options and the mails read.
                        serviceScope.ServiceProvider.GetRequiredService<IConfigurationService>().SetDefaultConfiguration();
                        ISeedData seeder = serviceScope.ServiceProvider.GetRequiredService<ISeedData>();
                        // Main is synchronous, so the task is awaited by blocking; GetResult
                        // rethrows the original exception rather than an AggregateException.
                        return seeder.InitAsync().GetAwaiter().GetResult();
                    });

                    // registration
                    startupPhase = "Registration check";
                    RunStartupPhase(bootstrapLogger, startupPhase, () =>
                    {
                        IRegistrationService registrationService = serviceScope.ServiceProvider.GetRequiredService<IRegistrationService>();
                        registrationService.MigrationProcess();

                        IRegistrationAuthorizationCache registrationAuthorizationCache = serviceScope.ServiceProvider.GetRequiredService<IRegistrationAuthorizationCache>();
                        registrationAuthorizationCache.RefreshAsync().GetAwaiter().GetResult();

                        ExtensionEntitlementService extensionEntitlementService = serviceScope.ServiceProvider.GetRequiredService<ExtensionEntitlementService>();
                        extensionEntitlementService.RefreshAsync().GetAwaiter().GetResult();
                    });

                    startupPhase = "Customer extension activation";
                    RunStartupPhase(bootstrapLogger, startupPhase, () =>
                    {
                        IExtensionSchemaManager extensionSchemaManager = serviceScope.ServiceProvider.GetRequiredService<IExtensionSchemaManager>();
                        extensionSchemaManager.ApplyAsync().GetAwaiter().GetResult();
                    });

                    // Logged at warning level and reached only if no phase threw.
                    Log.Warning(result.Message);

                    // The callback is registered before host.Run, so it fires once when the host
                    // reports it has started.
                    RegisterStartupNotification(host.Services);
                }

                startupPhase = "Host run";
                bootstrapLogger.Information("Startup bootstrap logging complete. Continuing with the main application logger.");
                // Disposed before Run and the flag cleared, so the finally block does not dispose
                // it again.
                bootstrapLogger.Dispose();
                disposeBootstrapLogger = false;

                Log.Information("Startup phase starting: {StartupPhase}", startupPhase);
                // start the service
                host.Run();
            }
            catch (Exception e)
            {
                // The bootstrap logger is still open only if the failure came before the "Host
                // run" phase.
                if (disposeBootstrapLogger)
                    bootstrapLogger.Fatal("Application start-up failed during {StartupPhase}. See the preceding startup phase failure for exception details.", startupPhase);

                Log.Fatal(e, "Application start-up failed during {StartupPhase}", startupPhase);
            }
            finally
            {
                if (disposeBootstrapLogger)
                    bootstrapLogger.Dispose();

                // Flushes and closes whatever logger Log holds at exit.
                Log.CloseAndFlush();
            }
        }

        private static Logger CreateBootstrapLogger(out Exception? startupFileLogException)
        {
            startupFileLogException = null;

            LoggerConfiguration configuration = new LoggerConfiguration()
                .MinimumLevel.Information()
                .Enrich.FromLogContext()
                .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}");

            // Resolves to App_Data/Logs under the application's base directory.
            string logDirectory = System.IO.Path.Combine(AppContext.BaseDirectory, "App_Data", "Logs");

            try
            {
                System.IO.Directory.CreateDirectory(logDirectory);
                string startupLogPath = System.IO.Path.Combine(logDirectory, StartupLogFileName);

                // The size limit is 1024 * 1024 * 1024 = 1,073,741,824 bytes, that is 1 GiB.
                configuration = configuration.WriteTo.File(
                    path: startupLogPath,
                    fileSizeLimitBytes: 1024 * 1024 * 1024,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    retainedFileCountLimit: 31);
            }
            catch (Exception ex)
            {
                // Any failure in directory creation or sink setup is handed back to the caller,
                // and the logger is still built with the console sink alone.
                startupFileLogException = ex;
            }

            return configuration.CreateLogger();
        }

        /// <summary>
        /// Wraps the action in a function that returns true, so actions with and without results
        /// share one logging and rethrow path.
        /// </summary>
        private static void RunStartupPhase(Logger bootstrapLogger, string phaseName, Action action)
        {
            RunStartupPhase(bootstrapLogger, phaseName, () =>
            {
                action();
                return true;
            });
        }

        /// <summary>
        /// Logs to both loggers, then rethrows with throw; to keep the original stack trace for
        /// Main's catch.
        /// </summary>
        private static T RunStartupPhase<T>(Logger bootstrapLogger, string phaseName, Func<T> action)
        {
            try
            {
                bootstrapLogger.Information("Startup phase starting: {StartupPhase}", phaseName);
                Log.Information("Startup phase starting: {StartupPhase}", phaseName);
                T result = action();
                bootstrapLogger.Information("Startup phase completed: {StartupPhase}", phaseName);
                Log.Information("Startup phase completed: {StartupPhase}", phaseName);
                return result;
            }
            catch (Exception ex)
            {
                bootstrapLogger.Fatal(ex, "Startup phase failed: {StartupPhase}", phaseName);
                Log.Fatal(ex, "Startup phase failed: {StartupPhase}", phaseName);
                throw;
            }
        }

        private static void LogStartupStep(Logger bootstrapLogger, string phaseName, string stepName)
        {
            bootstrapLogger.Information("Startup step starting: {StartupPhase} - {StartupStep}", phaseName, stepName);
            Log.Information("Startup step starting: {StartupPhase} - {StartupStep}", phaseName, stepName);
        }

        private static void LogStartupStepCompleted(Logger bootstrapLogger, string phaseName, string stepName)
        {
            bootstrapLogger.Information("Startup step completed: {StartupPhase} - {StartupStep}", phaseName, stepName);
            Log.Information("Startup step completed: {StartupPhase} - {StartupStep}", phaseName, stepName);
        }

        public static void RegisterStartupNotification(IServiceProvider serviceProvider)
        {
            IHostApplicationLifetime lifetime = serviceProvider.GetRequiredService<IHostApplicationLifetime>();
            // Task.Run returns at once, so sending mail never blocks the thread that raises
            // ApplicationStarted.
            lifetime.ApplicationStarted.Register(() =>
            {
                // The task is discarded; SendStartupNotification catches and logs its own
                // exceptions.
                _ = Task.Run(() => SendStartupNotification(serviceProvider));
            });
        }

        private static void SendStartupNotification(IServiceProvider serviceProvider)
        {
            try
            {
                using IServiceScope scope = serviceProvider.CreateScope();
                // IOptionsSnapshot is a scoped service, so it is resolved from the new scope
                // rather than the root provider.
                IOptionsSnapshot<ApplicationMaintenanceOptions>? options = scope.ServiceProvider.GetRequiredService<IOptionsSnapshot<ApplicationMaintenanceOptions>>();

                // With notifications turned off, no scope services beyond the options are used and
                // no mail is sent.
                if (options == null || !options.Value.Notification)
                    return;

                IEmailSender? emailSender = scope.ServiceProvider.GetService<IEmailSender>();
                IConfiguration configuration = scope.ServiceProvider.GetRequiredService<IConfiguration>();
                string? url = GetApplicationUrl(scope.ServiceProvider, configuration);
                string body = EmailTemplates.ApplicationStarted(url);
                // The subject gets " - " and the URL appended only when a non-blank URL was found.
                string subject = string.IsNullOrWhiteSpace(url)
                    ? "WebReports - Application started"
                    : "WebReports - Application started - " + url;

                // Empty entries are dropped, so "one;two;" gives two recipients and an empty
                // setting gives none.
                string[] recipients = options.Value.NotifyEmails.Split(";", StringSplitOptions.RemoveEmptyEntries);
                // Each send has its own try, so one failing recipient does not stop mail to the
                // rest.
                foreach (string recipient in recipients)
                {
                    try
                    {
                        emailSender!.Send(recipient, subject, body);
                    }
                    catch (Exception ex)
                    {
                        Log.Logger.Fatal(ex, "Application startup notification email sending failed");
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors in building the mail are logged and go no further, so they never reach
                // the host.
                Log.Logger.Fatal(ex, "Application startup notification email process failed");
            }
        }

        private static string? GetApplicationUrl(IServiceProvider serviceProvider, IConfiguration configuration)
        {
            // The first setting that is not null wins, in this order. An empty but present
            // ApplicationUrl still stops the chain, and the blank check below then falls through
            // to the server addresses.
            string? configuredUrl = configuration.GetValue<string>("ApplicationUrl")
                ?? configuration.GetValue<string>("WebReportsUrl")
                ?? configuration.GetValue<string>("ASPNETCORE_URLS")
                ?? configuration.GetValue<string>("urls")
                ?? Environment.GetEnvironmentVariable("ASPNETCORE_URLS");

            if (!string.IsNullOrWhiteSpace(configuredUrl))
                return configuredUrl.Split(";", StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();

            // This fallback reads the addresses the server actually bound to, which exist because
            // this runs after ApplicationStarted.
            IServer? server = serviceProvider.GetService<IServer>();
            IServerAddressesFeature? addresses = server?.Features.Get<IServerAddressesFeature>();
            return addresses?.Addresses.FirstOrDefault();
        }

        /// <summary>
        /// UseSerilog routes host logging through Serilog, and Startup supplies the services that
        /// Main resolves.
        /// </summary>
        public static IHostBuilder CreateHostBuilder(string[] args) => Host.CreateDefaultBuilder(args)
            .UseSerilog()
            .ConfigureWebHostDefaults(webBuilder =>
            {
                webBuilder.UseStartup<Startup>()
                .ConfigureKestrel(options =>
                {
                    // Responses are sent without the Server header.
                    options.AddServerHeader = false;
                    // Idle keep-alive connections stay open for up to 45 minutes.
                    options.Limits.KeepAliveTimeout = TimeSpan.FromMinutes(45);
                });
            });
    }
}
