/*
 * Runs the application's periodic housekeeping on System.Threading timers. The jobs are: expiring
 * stored reports, trimming logs, checking registration and extension entitlements, checking
 * database size and maintaining indexes, cleaning in-memory reports, syncing users from Okta and
 * pruning statistics history. ExecuteAsync creates the timers once. Each callback opens its own DI
 * scope, resolves its services from that scope, and logs any exception instead of letting it
 * escape the timer thread. Changes to the reports or log-cleanup options call
 * ReconfigureRuntimeTimers, which reschedules, creates or disposes the report, log and in-memory
 * timers under a lock. Database-limit emails are not sent inline; they are queued on the
 * background task queue.
 */
using NorvaVel.Reports.Core.Extensions;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models.Options;
using NorvaVel.Reports.Database.Entities;
using NorvaVel.Reports.Services.Templates;
using NorvaVel.Reports.Web.Extensions.CustomerModules;
using NorvaVel.Reports.Web.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace NorvaVel.Reports.Web.HostedServices
{
    public class SweeperService : BackgroundService
    {
        private readonly IOptionsMonitor<ReportsConfigurationOptions> options;
        private readonly IOptionsMonitor<LoggingCleanUpOptions> optionsLogsCleanup;
        private readonly ILogger<SweeperService> logger;
        private readonly IServiceProvider services;
        private readonly IBackgroundTaskQueue backgroundTaskQueue;
        private readonly IOptions<AuthenticationOptions> authOptions;
        private readonly IOptions<OktaOptions> oktaOptions;
        private readonly TimeProvider timeProvider;
        /// <summary>
        /// Serialises ReconfigureRuntimeTimers, which two separate options monitors can trigger,
        /// possibly at the same time.
        /// </summary>
        private readonly object timerSyncRoot = new();
        /// <summary>
        /// This per-instance id is written into every log line, so runs from different service
        /// instances can be told apart.
        /// </summary>
        private readonly Guid id;
        private Timer? timerReports;
        private Timer? timerLogs;
        private Timer? timerRegistration;
        private Timer? timeDatabaseMaintenance;
        private Timer? timeInMemoryReportsMaintenance;
        private Timer? timeSyncUsersFromOkta;
        private Timer? timeStatisticsCleanup;
        /// <summary>
        /// Holds 1 while a database maintenance run is in progress and 0 otherwise. It is only
        /// switched through Interlocked.
        /// </summary>
        private int databaseMaintenanceRunning;
        /// <summary>
        /// Starts at the default DateTimeOffset, which is earlier than any real time, so the first
        /// maintenance check runs index maintenance. Afterwards it holds the time the next index
        /// run is due.
        /// </summary>
        private DateTimeOffset nextIndexMaintenanceUtc;

        public SweeperService(ILogger<SweeperService> logger, IServiceProvider services,
            IOptionsMonitor<ReportsConfigurationOptions> options, IOptionsMonitor<LoggingCleanUpOptions> optionsLogsCleanup,
            ITaskQueueFactory taskQueueFactory, IOptions<AuthenticationOptions> authOptions, IOptions<OktaOptions> oktaOptions,
            TimeProvider? timeProvider = null)
        {
            id = Guid.NewGuid();
            this.logger = logger;
            this.services = services;
            this.options = options;
            this.optionsLogsCleanup = optionsLogsCleanup;
            // The queue is resolved once by name. The database maintenance callback puts its
            // notification emails on it.
            this.backgroundTaskQueue = taskQueueFactory.GetTaskQueue("BackgroundTaskQueue");
            this.authOptions = authOptions;
            this.oktaOptions = oktaOptions;
            // An injected TimeProvider drives the once-a-day index schedule. Without one, the
            // system clock is used.
            this.timeProvider = timeProvider ?? TimeProvider.System;
            // Both monitors call the same method, which rereads both current values, so the values
            // passed to the callbacks are discarded.
            options.OnChange((ReportsConfigurationOptions _, string __) => ReconfigureRuntimeTimers());
            optionsLogsCleanup.OnChange((LoggingCleanUpOptions _, string __) => ReconfigureRuntimeTimers());
        }

        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // The body only creates timers and then ends, so the returned task completes almost at
            // once. The timers keep firing until Dispose. The stoppingToken only stops the body
            // from starting if it is already cancelled.
            return Task.Run(() =>
            {
                logger.LogApplication("Sweeper Hosted Service is starting: (" + id + ")");
                // A due time of zero makes each of these sweeps run immediately on start and then
                // repeat at its period.
                timerReports = new Timer(DoReportsSweep, null, TimeSpan.Zero, GetReportsCleanupInterval());
                if (optionsLogsCleanup.CurrentValue.Enabled)
                {
                    timerLogs = new Timer(DoLogsSweep, null, TimeSpan.Zero, TimeSpan.FromDays(1));
                }
                timerRegistration = new Timer(DoRegistrationCheck, null, TimeSpan.Zero, TimeSpan.FromHours(24));
                timeDatabaseMaintenance = new Timer(DoDatabaseMaintenanceCheck, null, TimeSpan.Zero, TimeSpan.FromHours(1));
                if (options.CurrentValue.InMemoryReportCleanup)
                {
                    timeInMemoryReportsMaintenance = new Timer(DoInMemoryReportsMaintenance, null, TimeSpan.Zero, TimeSpan.FromHours(24));
                }
                // The Okta sync timer exists only when Okta authentication is on. Its period in
                // minutes comes from SyncUsersTimer, and ReconfigureRuntimeTimers never touches
                // it.
                if (authOptions.Value.IsOkta)
                {
                    timeSyncUsersFromOkta = new Timer(DoSyncUsersFromOkta, null, TimeSpan.Zero, TimeSpan.FromMinutes(oktaOptions.Value.SyncUsersTimer));
                }

                // Statistics cleanup waits ten minutes before its first daily run instead of
                // firing at start.
                timeStatisticsCleanup = new Timer(DoStatisticsCleanup, null, TimeSpan.FromMinutes(10), TimeSpan.FromDays(1));
            }, stoppingToken);
        }

        private void DoStatisticsCleanup(object? state)
        {
            try
            {
                using var scope = services.CreateScope();
                var history = scope.ServiceProvider.GetRequiredService<Services.IStatisticsHistoryService>();
                // Timer callbacks are synchronous, so the async cleanup is blocked on. The scope
                // stays alive until the cleanup finishes.
                history.CleanupAsync(options.CurrentValue.StatisticsRetentionDays, CancellationToken.None)
                    .GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Statistics retention cleanup failed and will be retried on the next daily sweep.");
            }
        }
        private void DoInMemoryReportsMaintenance(object? state)
        {
            try
            {
                logger.LogApplication("InMemoryReports Maintenance check is working : (" + id + ")");
                using (var scope = services.CreateScope())
                {
                    // GetService returns null for an unregistered service, and the ! only silences
                    // the compiler. The call then throws, and the catch below logs it.
                    var sv = scope.ServiceProvider.GetService<IDataStoragesService>();
                    // The inactivity threshold is clamped to at least 1, so a configured 0 or -5
                    // becomes 1.
                    sv!.DeleteInMemoryReportsAfterInactivity(Math.Max(1, options.CurrentValue.InMemoryReportRemoveAfterInactivity));
                }
            }
            catch (Exception ex)
            {
                logger.LogApplication(ex, "Error (Report Sweeper Service): SweeperService | " + ex.Message,
                    new LogAction()
                    {
                        ApplicationType = "Background",
                        ErrorType = "Error",
                        ErrorId = (int)LoggingErrorId.InMemoryReportsMaintenanceService
                    });
            }
        }
        private void DoDatabaseMaintenanceCheck(object? state)
        {
            // Timer callbacks run on the thread pool and can overlap when a run outlasts the
            // hourly period. The compare-exchange lets only one run proceed, and later ticks
            // return at once until the finally block clears the flag.
            if (Interlocked.CompareExchange(ref databaseMaintenanceRunning, 1, 0) != 0)
            {
                return;
            }

            try
            {
                logger.LogApplication("Database Maintenance check is working : (" + id + ")");
                using (var scope = services.CreateScope())
                {

                    var databaseMaintenance = scope.ServiceProvider.GetService<IDatabaseMaintenance>();
                    var now = timeProvider.GetUtcNow();
                    // This check fires hourly, but index maintenance runs at most once a day.
                    if (now >= nextIndexMaintenanceUtc)
                    {
                        // The next due time is moved before MaintainIndexes runs, so a failure
                        // waits a full day instead of retrying every hour. For example, a failed
                        // run at 10:00 is next tried at the first hourly check at or after 10:00
                        // the following day.
                        nextIndexMaintenanceUtc = now.AddDays(1);
                        try
                        {
                            databaseMaintenance!.MaintainIndexes();
                        }
                        catch (Exception ex)
                        {
                            logger.LogApplication(ex, $"SQL Server index defragmentation failed; the next attempt is due at {nextIndexMaintenanceUtc:O}: {ex.Message}", new LogAction()
                            {
                                ApplicationType = "Background",
                                ErrorType = "Error",
                                ErrorId = (int)LoggingErrorId.DatabaseIndexMaintenance
                            });
                        }
                    }
                    // The size check runs on every hourly tick, whether or not index maintenance
                    // was due.
                    var limit = databaseMaintenance!.MaintenanceOptions.NotificationThreshold;
                    var isDatabaseExceed = databaseMaintenance.IsDatabaseExceed(out var size);
                    if (isDatabaseExceed && databaseMaintenance.MaintenanceOptions.Notification)
                    {
                        // Empty entries are dropped: a value such as "a;;b;" yields two
                        // recipients, and an empty setting sends nothing.
                        var emails = databaseMaintenance.MaintenanceOptions.NotifyEmails.Split(";", System.StringSplitOptions.RemoveEmptyEntries);
                        if (emails.Length > 0)
                        {
                            foreach (var email in emails)
                            {
                                // Each recipient gets its own queued item. The timer thread blocks
                                // until the queue accepts each one, and the maintenance flag stays
                                // set throughout.
                                backgroundTaskQueue.QueueAsync((tokne, scopeInBg) =>
                                {
                                    // The work item owns and disposes the scope it is handed. It
                                    // sends the size and limit captured during this run.
                                    using (scopeInBg)
                                    {
                                        var emailSender = scopeInBg.ServiceProvider.GetService<IEmailSender>();
                                        var body = EmailTemplates.DatabaseLimit(size, limit);
                                        emailSender!.Send(email, "WebReports - Database Limit Exceed", body);
                                    }
                                    // The send is synchronous, so an already completed ValueTask
                                    // is returned.
                                    return default;
                                }).GetAwaiter().GetResult();
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                logger.LogApplication(ex, "Error (Report Sweeper Service): SweeperService | " + ex.Message,
                    new LogAction()
                    {
                        ApplicationType = "Background",
                        ErrorType = "Error",
                        ErrorId = (int)LoggingErrorId.DatabaseMaintenanceService
                    });
            }
            finally
            {
                // The flag is cleared in finally so that an exception cannot leave later
                // maintenance checks locked out for good.
                Interlocked.Exchange(ref databaseMaintenanceRunning, 0);
            }
        }

        private void DoRegistrationCheck(object? state)
        {
            try
            {
                logger.LogApplication("Registration Sweeper is working : (" + id + ")");
                using (var scope = services.CreateScope())
                {
                    var sv = scope.ServiceProvider.GetService<IRegistrationService>();
                    var customSv = scope.ServiceProvider.GetService<IRegistrationTenantsService>();
                    // The expiry date returned by the main registration check is passed on to the
                    // tenant-level check.
                    var expiredDate = sv!.CheckRegistration();
                    customSv!.CheckRegistration(expiredDate);

                    var snapshotAccessor = scope.ServiceProvider.GetRequiredService<ExtensionEntitlementSnapshotAccessor>();
                    // The issue time is read before the refresh, so a different value afterwards
                    // shows that RefreshAsync installed a new entitlement snapshot.
                    var previousIssuedAt = snapshotAccessor.Current.IssuedAtUtc;
                    scope.ServiceProvider.GetRequiredService<ExtensionEntitlementService>()
                        .RefreshAsync(false, false)
                        .GetAwaiter().GetResult();
                    // The extension schema is reapplied only when the snapshot changed, not on
                    // every daily check.
                    if (snapshotAccessor.Current.IssuedAtUtc != previousIssuedAt)
                    {
                        scope.ServiceProvider.GetRequiredService<IExtensionSchemaManager>()
                            .ApplyAsync().GetAwaiter().GetResult();
                    }
                }
            }
            catch (Exception ex) 
            {
                logger.LogApplication(ex, "Error (Registration Sweeper Service): SweeperService | " + ex.Message,
                    new LogAction()
                    {
                        ApplicationType = "Background",
                        ErrorType = "Error",
                        ErrorId = (int)LoggingErrorId.SweeperService
                    });
            }
        }

        private void DoReportsSweep(object? state)
        {
            try
            {
                logger.LogApplication("Report Sweeper is working : (" + id + ")");
                using (var scope = services.CreateScope())
                {
                    var sv = scope.ServiceProvider.GetService<IDataStoragesService>();
                    // This runs at startup and then every GetReportsCleanupInterval hours.
                    sv!.DeleteExpired();
                }
            }
            catch (Exception ex)
            {
                logger.LogApplication(ex, "Error (Report Sweeper Service): SweeperService | " + ex.Message,
                    new LogAction()
                    {
                        ApplicationType = "Background",
                        ErrorType = "Error",
                        ErrorId = (int)LoggingErrorId.SweeperService
                    });
            }
        }
        private void DoLogsSweep(object? state)
        {
            try
            {
                logger.LogApplication("Logs Sweeper is working : (" + id + ")");
                using (var scope = services.CreateScope())
                {
                    var sv = scope.ServiceProvider.GetService<ILogService<Log>>();
                    // Retention is clamped to at least 1: 0 or -3 becomes 1, while 30 stays 30.
                    var removeAfterDays = Math.Max(1, optionsLogsCleanup.CurrentValue.RemoveAfterDays);
                    sv!.CleanUpLogs(removeAfterDays);
                }
            }
            catch (Exception ex)
            {
                logger.LogApplication(ex, "Error (Logs Sweeper Service): SweeperService | " + ex.Message,
                    new LogAction()
                    {
                        ApplicationType = "Background",
                        ErrorType = "Error",
                        ErrorId = (int)LoggingErrorId.LogsSweeperService
                    });
            }
        }

        private void DoSyncUsersFromOkta(object? state)
        {
            try
            {
                logger.LogApplication("Okta User Sync Service is working : (" + id + ")");
                using (var scope = services.CreateScope())
                {
                    var sv = scope.ServiceProvider.GetService<ISeedData>();
                    sv!.SyncUsersFromOkta();
                }
            }
            catch (Exception ex)
            {
                logger.LogApplication(ex, "Error (Okta User Sync Service is working): SweeperService | " + ex.Message,
                    new LogAction()
                    {
                        ApplicationType = "Background",
                        ErrorType = "Error",
                        ErrorId = (int)LoggingErrorId.OktaUserSycnService
                    });
            }
        }

        public override void Dispose()
        {
            // A timer is null if its feature was off at startup or was later disabled, hence the
            // null-conditional calls.
            base.Dispose();
            timerReports?.Dispose();
			timerLogs?.Dispose();
			timerRegistration?.Dispose();
			timeDatabaseMaintenance?.Dispose();
            timeInMemoryReportsMaintenance?.Dispose();
            timeSyncUsersFromOkta?.Dispose();
            timeStatisticsCleanup?.Dispose();
        }

        private TimeSpan GetReportsCleanupInterval()
        {
            // The interval is ReportsCleanupTimer hours, never below one: 0 gives 1 hour and 6
            // gives 6 hours.
            return TimeSpan.FromHours(Math.Max(1, options.CurrentValue.ReportsCleanupTimer));
        }

        private void ReconfigureRuntimeTimers()
        {
            // Only the report, log and in-memory timers are rescheduled here. The registration,
            // database, Okta and statistics timers keep their startup schedules.
            lock (timerSyncRoot)
            {
                // The due time equals the interval, so after a change the next report sweep comes
                // one full interval later, not immediately.
                timerReports?.Change(GetReportsCleanupInterval(), GetReportsCleanupInterval());

                // Timers created here first fire after one period, unlike at startup where they
                // fire at once. Disabling disposes a timer and sets it to null, so enabling it
                // again later builds a fresh one.
                if (optionsLogsCleanup.CurrentValue.Enabled)
                {
                    if (timerLogs == null)
                    {
                        timerLogs = new Timer(DoLogsSweep, null, TimeSpan.FromDays(1), TimeSpan.FromDays(1));
                    }
                    else
                    {
                        timerLogs.Change(TimeSpan.FromDays(1), TimeSpan.FromDays(1));
                    }
                }
                else
                {
                    timerLogs?.Dispose();
                    timerLogs = null;
                }

                if (options.CurrentValue.InMemoryReportCleanup)
                {
                    if (timeInMemoryReportsMaintenance == null)
                    {
                        timeInMemoryReportsMaintenance = new Timer(DoInMemoryReportsMaintenance, null, TimeSpan.FromHours(24), TimeSpan.FromHours(24));
                    }
                    else
                    {
                        timeInMemoryReportsMaintenance.Change(TimeSpan.FromHours(24), TimeSpan.FromHours(24));
                    }
                }
                else
                {
                    timeInMemoryReportsMaintenance?.Dispose();
                    timeInMemoryReportsMaintenance = null;
                }
            }
        }
    }
}
