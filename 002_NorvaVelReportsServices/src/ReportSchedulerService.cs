/*
 * Persists report schedules and their execution history, and turns due schedules into background
 * work items. Creating a schedule saves the row first so its generated Id can key the encryption
 * of its XML-serialized, compressed parameters; the executing work item later reverses those
 * steps. ExecuteScheduledReports picks schedules that are due now, records an execution row for
 * each, and queues a delegate from Execute on the scheduler queue. That delegate resolves its own
 * services from the scope the queue hands it, runs the report as a queue or download action,
 * updates the execution row and queues notification emails. Deletions always remove a schedule's
 * execution rows together with the schedule.
 */
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Options;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Services.Templates;
using DevExpress.XtraScheduler;
using DevExpress.XtraScheduler.Compatibility;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Globalization;
using System.Xml.Serialization;

namespace NorvaVel.Reports.Services
{
    public class ReportSchedulerService : IReportSchedulesService
    {
        private readonly WebReportsDatabaseContext dbContext;
        private readonly ILogger<ReportSchedulerService> logger;
        private readonly IStreamZipService streamZipService;
        /// <summary>
        /// Resolved by name in the constructor; due schedules are queued here, while notification
        /// emails go to a separate queue resolved inside Execute.
        /// </summary>
        private readonly IBackgroundTaskQueue schedulerTaskQueue;
        private readonly IEncryptionServiceCBC encryptionServiceCBC;
        private readonly UserManager<IdentityUser> userManager;
        /// <summary>
        /// Read through CurrentValue at cleanup time, so a changed RemoveSchedulerHistoryDays
        /// applies on the next run.
        /// </summary>
        private readonly IOptionsMonitor<ReportsConfigurationOptions> reportsOptions;

        public ReportSchedulerService(WebReportsDatabaseContext dbContext, ILogger<ReportSchedulerService> logger, IStreamZipService streamZipService,
             IEncryptionServiceCBC encryptionServiceCBC, UserManager<IdentityUser> userManager, ITaskQueueFactory taskQueueFactory, IOptionsMonitor<ReportsConfigurationOptions> reportsOptions)
        {
            this.logger = logger;
            this.dbContext = dbContext;
            this.streamZipService = streamZipService;
            this.encryptionServiceCBC = encryptionServiceCBC;
            schedulerTaskQueue = taskQueueFactory.GetTaskQueue("SchedulerTaskQueue");
            this.userManager = userManager;
            this.reportsOptions = reportsOptions;
        }

        /// <summary>
        /// Returns Result.Failure with the exception message instead of throwing; a null schedule
        /// reaches that path through the ArgumentNullException thrown below.
        /// </summary>
        public async Task<Result> AddAsync(ReportSchedule reportSchedule, IEnumerable<Parameter>? paramtersValues)
        {
            try
            {
                if (reportSchedule != null)
                {
                    dbContext.Add(reportSchedule);
                    // The first save generates reportSchedule.Id, which the encryption below needs
                    // as its context, so parameters cannot be stored in the same save.
                    await dbContext.SaveChangesAsync();
                    if (paramtersValues != null && paramtersValues.Any())
                    {
                        // Parameters are serialized to XML, encrypted and then compressed; Execute
                        // decompresses, decrypts with the same Id and purpose, and deserializes as
                        // List<Parameter>, so both sides must keep this order.
                        MemoryStream data = new();
                        new XmlSerializer(paramtersValues.GetType())
                            .Serialize(data, paramtersValues);
                        data = encryptionServiceCBC.Encrypt(data, reportSchedule.Id.ToString(), EncryptionPurpose.ScheduledReportParameters);
                        reportSchedule.Parameters = streamZipService.Compress(data).ToArray();
                        await dbContext.SaveChangesAsync();
                    }

                    return Result.Success();
                }
                else
                {
                    throw new ArgumentNullException(nameof(reportSchedule));
                }
            }
            catch (Exception ex)
            {
                logger.LogApplication(ex, "Error : ReportSchedulerService | " + ex.Message, new LogAction { ApplicationType = "WebReports", ErrorType = "Error" });
                return Result.Failure(ex.Message);
            }
        }

        /// <summary>
        /// True when the user owns at least one schedule; a null or empty id short-circuits to
        /// false without a query.
        /// </summary>
        public bool CheckUserReportScheduler(string userId)
        {
            if (string.IsNullOrEmpty(userId))
            {
                return false;
            }

            return dbContext.ReportsSchedules.Any(s => s.UserId == userId);
        }

        /// <summary>
        /// AssignmentId is stored as a string on schedules, so the ints are converted and
        /// de-duplicated before matching; a null or empty input returns false without a query.
        /// </summary>
        public bool CheckAssignmentsReportScheduler(IEnumerable<int> assignmentIds)
        {
            var ids = assignmentIds?
                .Select(id => id.ToString())
                .Distinct()
                .ToArray();

            if (ids == null || ids.Length == 0)
            {
                return false;
            }

            return dbContext.ReportsSchedules.WhereEqualsAny(ids, s => s.AssignmentId).Any();
        }

        /// <summary>
        /// Assignments for a view are the AspNetViewRoles rows with that ViewId; their Id values
        /// are the assignment ids schedules refer to.
        /// </summary>
        public bool CheckReportScheduler(string reportViewId)
        {
            if (string.IsNullOrWhiteSpace(reportViewId))
            {
                return false;
            }

            var assignmentIds = dbContext.AspNetViewRoles.AsQueryable()
                .Where(r => r.ViewId == reportViewId)
                .Select(r => r.Id)
                .ToArray();

            return CheckAssignmentsReportScheduler(assignmentIds);
        }

        /// <summary>
        /// Same string conversion and empty-input rule as CheckAssignmentsReportScheduler; matching
        /// schedules are removed with their executions in one save.
        /// </summary>
        public void DeleteSchedulesByAssignments(IEnumerable<int> assignmentIds)
        {
            var ids = assignmentIds?
                .Select(id => id.ToString())
                .Distinct()
                .ToArray();

            if (ids == null || ids.Length == 0)
            {
                return;
            }

            var schedules = dbContext.ReportsSchedules.AsQueryable()
                .WhereEqualsAny(ids, s => s.AssignmentId)
                .ToList();

            DeleteSchedules(schedules);
        }

        /// <summary>
        /// Collects the view's assignment ids and delegates, so an unknown view or one with no
        /// assignments deletes nothing.
        /// </summary>
        public void DeleteSchedulesByReport(string reportViewId)
        {
            if (string.IsNullOrWhiteSpace(reportViewId))
            {
                return;
            }

            var assignmentIds = dbContext.AspNetViewRoles.AsQueryable()
                .Where(r => r.ViewId == reportViewId)
                .Select(r => r.Id)
                .ToArray();

            DeleteSchedulesByAssignments(assignmentIds);
        }

        /// <summary>
        /// Moves every schedule owned by oldUserId to newUserId; either id empty is a no-op, and
        /// nothing is saved when the old user owns no schedules.
        /// </summary>
        public void ReassignScheduledReports(string oldUserId, string newUserId)
        {
            if (string.IsNullOrEmpty(oldUserId) || string.IsNullOrEmpty(newUserId))
            {
                return;
            }

            var scheduledReports = dbContext.ReportsSchedules.AsQueryable().Where(s => s.UserId == oldUserId).ToList();
            if (scheduledReports.Any())
            {
                foreach (var scheduledReport in scheduledReports)
                {
                    scheduledReport.UserId = newUserId;
                }
                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// An unknown id raises ArgumentNullException, which is caught and returned as a failure
        /// result like any database error.
        /// </summary>
        public Result Delete(int scheduleId)
        {
            try
            {
                var schedule = dbContext.ReportsSchedules.FirstOrDefault(s => s.Id == scheduleId);

                if (schedule != null)
                {
                    DeleteSchedules(new[] { schedule });
                    return Result.Success();
                }
                else
                {
                    throw new ArgumentNullException(nameof(schedule));
                }
            }
            catch (Exception ex)
            {
                logger.LogApplication(ex, "Error : ReportSchedulerService | " + ex.Message, new LogAction { ApplicationType = "WebReports", ErrorType = "Error" });
                return Result.Failure(ex.Message);
            }
        }

        /// <summary>
        /// Users in the Admin role get every schedule; everyone else gets only schedules whose
        /// UserId matches.
        /// </summary>
        public async Task<IEnumerable<ReportSchedule>> GetSchedulesAsync(string userId)
        {
            IdentityUser iduser = userManager.FindByIdAsync(userId).GetAwaiter().GetResult();
            if (userManager.IsInRoleAsync(iduser, "Admin").GetAwaiter().GetResult())
                return await dbContext.ReportsSchedules.AsQueryable().ToListAsync<ReportSchedule>();
            else
                return await dbContext.ReportsSchedules.AsQueryable().Where(s => s.UserId == userId).AsQueryable().ToListAsync<ReportSchedule>();
        }

        public async Task<ReportSchedule?> GetScheduleAndExecutionsAsync(int sheduleId)
        {
            // Loads Executions eagerly so the caller can read history without another query;
            // returns null for an unknown id.
            return await dbContext.ReportsSchedules.Include(r => r.Executions).FirstOrDefaultAsync(r => r.Id == sheduleId);
        }



        /// <summary>
        /// Execution rows reference their schedule by ReportScheduleId, so they are marked for
        /// removal alongside the schedules and both go out in a single SaveChanges.
        /// </summary>
        private void DeleteSchedules(IEnumerable<ReportSchedule> schedules)
        {
            var scheduleList = schedules?.ToList();
            if (scheduleList == null || !scheduleList.Any())
            {
                return;
            }

            var scheduleIds = scheduleList.Select(s => s.Id).ToArray();
            // Rows with no ReportScheduleId are filtered out first so that .Value is only read on
            // rows that have one.
            var relatedExecutions = dbContext.ReportsSchedulesExecutions.AsQueryable()
                .Where(r => r.ReportScheduleId.HasValue)
                .WhereEqualsAny(scheduleIds, r => r.ReportScheduleId!.Value)
                .ToList();

            if (relatedExecutions.Any())
            {
                dbContext.RemoveRange(relatedExecutions);
            }

            dbContext.RemoveRange(scheduleList);

            dbContext.SaveChanges();
        }

        /// <summary>
        /// Returns the new execution's generated Id, or -1 when the schedule does not exist;
        /// Execute treats -1 as "no execution row to update".
        /// </summary>
        public int AddExecution(int scheduledId)
        {
            var scheduled = dbContext.ReportsSchedules.FirstOrDefault(s => s.Id == scheduledId);
            if (scheduled != null)
            {
                var execution = new ReportScheduleExecution()
                {
                    ReportScheduleId = scheduled.Id,
                    ExecutionStartedAt = DateTime.Now
                };

                dbContext.ReportsSchedulesExecutions.Add(execution);
                dbContext.SaveChanges();

                return execution.Id;
            }

            return -1;
        }

        /// <summary>
        /// Removes executions whose start is at or before now minus RemoveSchedulerHistoryDays;
        /// with 30, anything started 30 or more days ago goes. Returns the count removed, and only
        /// saves when it is above zero.
        /// </summary>
        public int ClearHistoricalExecutions()
        {
            // AsEnumerable makes the date filter run in memory over the loaded rows rather than in
            // the database query.
            var staleExecutions = dbContext.ReportsSchedulesExecutions.AsEnumerable()
                .Where(s => s.ExecutionStartedAt <= DateTime.Now.AddDays(-reportsOptions.CurrentValue.RemoveSchedulerHistoryDays))
                .ToList();

            var removed = 0;

            foreach (var execution in staleExecutions)
            {
                if (execution != null)
                {
                    dbContext.ReportsSchedulesExecutions.Remove(execution);
                    removed++;
                }
            }

            if (removed > 0)
            {
                dbContext.SaveChanges();
            }

            return removed;
        }

        /// <summary>
        /// Only the execution row changes; it is left untouched when either the schedule or the
        /// execution cannot be found.
        /// </summary>
        public void UpdateAfterExecution(int scheduledId, int executionId, bool error = false)
        {
            var scheduled = dbContext.ReportsSchedules.FirstOrDefault(s => s.Id == scheduledId);
            if (scheduled != null)
            {
                var execution = dbContext.ReportsSchedulesExecutions.FirstOrDefault(e => e.Id == executionId);
                if (execution != null)
                {
                    // The two timestamps are exclusive: a success sets ExecutionEndedAt and clears
                    // ExecutionFailedAt, an error does the reverse.
                    execution.ExecutionEndedAt = error ? null : DateTime.Now;
                    execution.ExecutionFailedAt = error ? DateTime.Now : null;
                    dbContext.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Intended to be called repeatedly; each call queues every schedule that is due and then
        /// prunes old execution history.
        /// </summary>
        public void ExecuteScheduledReports()
        {
            // Run queue jobs now and get the list of valid jobs
            var scheduledReports = dbContext.ReportsSchedules.Include(r => r.Executions)
                // Only run this for recurring reports and single instance reports that have not executed
                .Where(s => s.Executions == null || !s.Executions.Any() || (s.RecurrenceRule != null && s.RecurrenceRule != ""))
                .ToList();

            // Each schedule has its own try/catch, so one bad date or rule is logged and the loop
            // moves on to the next schedule.
            foreach (var scheduledReport in scheduledReports)
            {
                try
                {
                    var currentTime = DateTime.Now;
                    // Stored dates must match this exact pattern or ParseExact throws, which is
                    // caught below and skips only this schedule; the parsed values are compared
                    // directly with local DateTime.Now.
                    var start = DateTime.ParseExact(scheduledReport.StartDate, "yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
                    var end = DateTime.ParseExact(scheduledReport.EndDate, "yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
                    // A one-off schedule runs only when now lies between start and end and it has
                    // never executed, so it fires at most once.
                    if (string.IsNullOrEmpty(scheduledReport.RecurrenceRule))
                    {
                        if (start > currentTime
                            || end < currentTime
                            || scheduledReport.Executions.Any())
                        {
                            // skip if not valid
                            continue;
                        }
                    }
                    else
                    {
                        RecurrenceInfo recurrence = new();
                        // Looks for an occurrence inside the last minute; with a call at 09:00:30
                        // the window is 08:59:30 to 09:00:30, so an occurrence at 09:00 is found.
                        var occurrences = CalculateAppointmentsOccurrence(currentTime, scheduledReport, ref recurrence);
                        if (!occurrences.Any())
                        {
                            // Skip if no occurrences are found
                            continue;
                        }
                        var occurrence = occurrences.FirstOrDefault();

                        // Prevents a second run for the same occurrence: continuing the example, a
                        // call at 09:00:50 still sees the 09:00 occurrence but finds the execution
                        // started at 09:00:30, which is later, and skips.
                        if (scheduledReport.Executions.Any(e => e.ExecutionStartedAt >= occurrence.Start))
                        {
                            continue;
                        }
                    }

                    // Create Execution Entry
                    logger.LogApplication("ReportSchedulerService | Adding Scheduled Job to queue: " + scheduledReport.Text, "Executions");
                    // The execution row is written before queuing, so a later call in the same
                    // minute already sees it and does not queue a duplicate.
                    var executionId = AddExecution(scheduledReport.Id);

                    // Create Background Queue Item to Execute - error emails are sent inside Execute on failure
                    var queueMetadata = CreateQueueMetadata(scheduledReport);
                    // Execute only builds the delegate here; the report itself runs when the
                    // scheduler queue invokes it with a scope.
                    schedulerTaskQueue.QueueAsync(Execute(scheduledReport, executionId, queueMetadata), queueMetadata).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    logger.LogApplication(ex, "Error : ReportSchedulerService | ExecuteScheduledTasks | " + ex.Message, new LogAction { ApplicationType = "Scheduler", ErrorType = "Error" });
                }
            }

            // Cleanup has its own try/catch, so a failure there is logged without affecting jobs
            // already queued.
            try
            {
                var removedCount = ClearHistoricalExecutions();
                if (removedCount > 0)
                {
                    logger.LogApplication($"{nameof(ReportSchedulerService)} | Cleared {removedCount} historical Schedule Executions. ", "Executions");
                }
            }
            catch (Exception ex)
            {
                logger.LogApplication("ReportSchedulerService | Error clearing historical Schedule Executions: " + ex.Message + " ", "Executions", "Error");
            }
        }

        /// <summary>
        /// Starts from the schedule's own Text and UserId as fallbacks, then tries to replace them
        /// with the assignment's report name, description and connection profile and the user's
        /// real user name.
        /// </summary>
        private QueueWorkItemMetadata CreateQueueMetadata(ReportSchedule scheduled)
        {
            var metadata = new QueueWorkItemMetadata
            {
                ReportName = scheduled?.Text,
                UserId = scheduled?.UserId,
                UserName = scheduled?.UserId,
                QueueType = "Scheduler",
                Action = scheduled?.ActionType
            };

            if (scheduled == null)
            {
                return metadata;
            }

            try
            {
                // A non-numeric AssignmentId skips the assignment lookup but the user lookup below
                // still runs.
                if (int.TryParse(scheduled.AssignmentId, out var assignmentId))
                {
                    var assignment = dbContext.AspNetViewRoles.Include(item => item.Report).Include(item => item.ConnectionProfile)
                        .FirstOrDefault(item => item.Id == assignmentId);
                    metadata.ReportName = assignment?.Report?.Name ?? metadata.ReportName;
                    metadata.ReportDescription = assignment?.Report?.Description;
                    metadata.ConnectionName = assignment?.ConnectionProfile?.ProfileName;
                }

                var user = userManager.FindByIdAsync(scheduled.UserId).GetAwaiter().GetResult();
                metadata.UserName = user?.UserName ?? metadata.UserName;
            }
            catch
            {
                // Keep scheduler queue metadata best-effort; scheduling can proceed without enrichment.
            }

            return metadata;
        }

        /// <summary>
        /// Builds a pattern appointment from the schedule's dates and converts its rule; the
        /// converted RecurrenceInfo is handed back through the ref parameter, and its Start is
        /// aligned to the appointment's start so occurrences are counted from the schedule start.
        /// </summary>
        private AppointmentBaseCollection CalculateAppointmentsOccurrence(DateTime currentTime, ReportSchedule scheduledItem, ref RecurrenceInfo recurrenceInfo)
        {
            var appointment = StaticAppointmentFactory.CreateAppointment(AppointmentType.Pattern);
            appointment.AllDay = scheduledItem.AllDay;
            ((IIdProvider)appointment).SetId(scheduledItem.Id);
            if (!string.IsNullOrEmpty(scheduledItem.StartDate))
            {
                appointment.Start = Convert.ToDateTime(scheduledItem.StartDate);
            }
            if (!string.IsNullOrEmpty(scheduledItem.StartDate))
            {
                appointment.End = Convert.ToDateTime(scheduledItem.EndDate);
            }
            recurrenceInfo = ConvertRecurrenceRuleToRecurrenceInfo(scheduledItem.RecurrenceRule);
            recurrenceInfo.Start = appointment.Start;
            recurrenceInfo.AllDay = appointment.AllDay;


            // The one-minute window ending at currentTime means a scheduling call must happen at
            // least once per minute for an occurrence to be seen.
            return OccurrenceCalculator.CreateInstance(recurrenceInfo).CalcOccurrences(new TimeInterval(currentTime.AddMinutes(-1), currentTime), appointment);
        }

        /// <summary>
        /// Static, so the work item holds no reference to this instance; every service it needs is
        /// resolved from the scope the queue passes in, and that scope is disposed when the
        /// delegate finishes.
        /// </summary>
        private static Func<CancellationToken, IServiceScope, ValueTask> Execute(ReportSchedule scheduledReport, int reportExecutionId = -1, QueueWorkItemMetadata? queueMetadata = null) =>
async (tokne, scope) =>
{
    using (scope)
    {
        // The attribution scope stays open for the whole run, including the error path, and is
        // disposed on exit.
        using (ScheduleAttribution.BeginScope(scheduledReport.Text))
        {
            var executionStarted = false;
            var logger = scope.ServiceProvider.GetService<ILogger<ReportSchedulerService>>()!;
            var userManager = scope.ServiceProvider.GetService<UserManager<IdentityUser>>()!;
            var avaiableReport = scope.ServiceProvider.GetService<IAvailableReports>()!;
            var streamZipService = scope.ServiceProvider.GetService<IStreamZipService>()!;
            var schedulerServiceForScope = scope.ServiceProvider.GetService<IReportSchedulesService>()!;
            var encryptionServiceCBC = scope.ServiceProvider.GetService<IEncryptionServiceCBC>()!;
            var taskQueueFactory = scope.ServiceProvider.GetService<ITaskQueueFactory>()!;
            // Notification emails are queued on this separate queue, not on the scheduler queue
            // that runs this delegate.
            var backgroundTaskQueue = taskQueueFactory.GetTaskQueue("BackgroundTaskQueue");

            try
            {
                // Get Parameters if any
                var parameters = new List<Parameter>();
                var userId = scheduledReport.UserId;
                // Get report assignment
                var reportAssigment = int.TryParse(scheduledReport.AssignmentId, out int id) ? avaiableReport.GetReportAssignments(id) : null;
                // A missing assignment is not thrown: the execution is marked failed if one was
                // recorded, error emails are queued and the item ends normally.
                if (reportAssigment == null)
                {
                    logger.LogApplication($"{nameof(ReportSchedulerService)} | Scheduled report execution skipped because its report assignment was not found."
                        + $" Schedule ID:{scheduledReport.Id}, Schedule:{scheduledReport.Text}, Assignment ID:{scheduledReport.AssignmentId}, Action:{scheduledReport.ActionType}.", "Scheduler", "Error", userId);
                    if (reportExecutionId > -1)
                    {
                        schedulerServiceForScope.UpdateAfterExecution(scheduledReport.Id, reportExecutionId, true);
                    }
                    SendNotificationEmails(backgroundTaskQueue, scheduledReport, true);
                    return;
                }
                else
                {
                    string? roleId = null;
                    var user = await userManager.FindByIdAsync(scheduledReport.UserId);
                    // Holding either Admin or RoleAdmin counts as admin for deciding whether a
                    // role-level run is allowed.
                    var isAdmin = (await userManager.IsInRoleAsync(user, "Admin")) || (await userManager.IsInRoleAsync(user, "RoleAdmin"));
                    var dataStorageService = scope.ServiceProvider.GetService<IDataStoragesService>()!;

                    if (scheduledReport.Parameters != null)
                    {
                        // Reverses AddAsync: decompress, then decrypt with the schedule Id and the
                        // same purpose, then deserialize; with no stored parameters the empty list
                        // is used.
                        using var dataStream = streamZipService.Decompress(new(scheduledReport.Parameters));
                        using var decryptedData = encryptionServiceCBC.Decrypt(dataStream, scheduledReport.Id.ToString(), EncryptionPurpose.ScheduledReportParameters);
                        var xmlSrl = new XmlSerializer(typeof(List<Parameter>));
                        parameters = (List<Parameter>)xmlSrl.Deserialize(decryptedData);
                    }

                    // Check if it's Queue or Download
                    if (scheduledReport.ActionType.Contains("Queue"))
                    {
                        // The role is used only for the exact "Queue For Role" action, and only
                        // when the user is admin and the assignment carries a RoleId; otherwise it
                        // runs for the user with a null role.
                        roleId = scheduledReport.ActionType == "Queue For Role" ? reportAssigment.RoleId : null;
                        if (isAdmin && !string.IsNullOrEmpty(roleId))
                        {
                            logger.LogApplication($"{nameof(ReportSchedulerService)} | Queue for Role Initiated:{reportAssigment.Role} View:{reportAssigment.Name} Initiated by:{user.UserName}.", "Executions", "Info", userId);
                            // The saved result bytes are attached to the queue metadata when
                            // metadata was supplied.
                            queueMetadata?.SetResultDataBytes(dataStorageService.Save(reportAssigment.Name, scheduledReport.AssignmentId, parameters, userId, roleId));
                            executionStarted = true;
                        }
                        else
                        {
                            logger.LogApplication($"{nameof(ReportSchedulerService)} | Queue for User Initiated by:{user.UserName} View:{reportAssigment.Name}.", "Executions", "Info", userId);
                            queueMetadata?.SetResultDataBytes(dataStorageService.Save(reportAssigment.Name, scheduledReport.AssignmentId, parameters, userId, null));
                            executionStarted = true;
                        }
                    }
                    else
                    {
                        // Same rule as the queue branch, keyed on the exact "Download For Role"
                        // action.
                        roleId = scheduledReport.ActionType == "Download For Role" ? reportAssigment.RoleId : null;
                        if (isAdmin && !string.IsNullOrEmpty(roleId))
                        {
                            logger.LogApplication($"{nameof(ReportSchedulerService)} | Download for Role Initiated:{reportAssigment.Role} View:{reportAssigment.Name} Initiated by:{user.UserName}.", "Executions", "Info", userId);
                            queueMetadata?.SetResultDataBytes(dataStorageService.SaveForDownload(reportAssigment.Name, scheduledReport.AssignmentId, parameters, scheduledReport.ExportFileType, userId, roleId));
                            executionStarted = true;
                        }
                        else
                        {
                            logger.LogApplication($"{nameof(ReportSchedulerService)} | Download for User Initiated by:{user.UserName} View:{reportAssigment.Name}.", "Executions", "Info", userId);
                            queueMetadata?.SetResultDataBytes(dataStorageService.SaveForDownload(reportAssigment.Name, scheduledReport.AssignmentId, parameters, scheduledReport.ExportFileType, userId, null));
                            executionStarted = true;
                        }
                    }
                }

                // Update Execution Record to indicate it was successful
                if (executionStarted && reportExecutionId > -1)
                {
                    schedulerServiceForScope.UpdateAfterExecution(scheduledReport.Id, reportExecutionId, false);
                    SendNotificationEmails(backgroundTaskQueue, scheduledReport, false);
                }
                return;
            }
            catch (Exception ex)
            {
                // On failure, error emails are queued and the execution marked failed before
                // rethrowing, so the queue also sees the exception.
                SendNotificationEmails(backgroundTaskQueue, scheduledReport, true);
                logger.LogApplication(ex, "Error : ReportSchedulerService | ExecuteScheduledTasks - Execute | " + ex.Message, new LogAction { ApplicationType = "Scheduler", ErrorType = "Error" });

                schedulerServiceForScope.UpdateAfterExecution(scheduledReport.Id, reportExecutionId, true);
                throw;
            }
        }
    }
};

        /// <summary>
        /// Addresses are separated by ';' with empty entries dropped; e.g. "a@x;;b@y" queues two
        /// jobs. Each job resolves the email sender from its own scope and sends the success or
        /// error template.
        /// </summary>
        private static void SendNotificationEmails(IBackgroundTaskQueue backgroundTaskQueue, ReportSchedule scheduledReport, bool error)
        {
            if (!string.IsNullOrEmpty(scheduledReport.Emails))
            {
                var emails = scheduledReport.Emails.Split(";", StringSplitOptions.RemoveEmptyEntries);
                if (emails.Length > 0)
                {
                    foreach (var email in emails)
                    {
                        backgroundTaskQueue.QueueAsync((tokne, scopeInBg) =>
                        {
                            using (scopeInBg)
                            {
                                var emailSender = scopeInBg.ServiceProvider.GetService<IEmailSender>()!;
                                var templateString = EmailTemplates.ScheduledReportNotification(scheduledReport.Text, error);
                                emailSender.Send(email, $"WebReports - Schedule ({scheduledReport.Text}) Execution Notification"
                                    , templateString);
                            }

                            return new ValueTask();
                        }).GetAwaiter().GetResult();
                    }
                }
            }
        }

        /// <summary>
        /// Reads an iCalendar-style rule such as "FREQ=WEEKLY;INTERVAL=2;BYDAY=MO,WE" one KEY=VALUE
        /// pair at a time; unknown keys are ignored and keys are applied in the order they appear.
        /// </summary>
        private RecurrenceInfo ConvertRecurrenceRuleToRecurrenceInfo(string rule)
        {
            RecurrenceInfo info = new RecurrenceInfo();

            string[] properties = rule.Split(';');
            foreach (string property in properties)
            {
                string[] parts = property.Split('=');
                switch (parts[0])
                {
                    case "FREQ":
                        // Parsed case-insensitively, so "WEEKLY" maps to RecurrenceType.Weekly; an
                        // unknown frequency throws, which the caller's per-schedule catch handles.
                        info.Type = Enum.Parse<RecurrenceType>(parts[1], ignoreCase: true);
                        // Monthly resets WeekOfMonth, Range and WeekDays; a COUNT, UNTIL or BYDAY
                        // that appears earlier in the rule is overwritten by this reset, while
                        // later ones still apply.
                        if (info.Type is RecurrenceType.Monthly)
                        {
                            info.WeekOfMonth = WeekOfMonth.None;
                            info.Range = RecurrenceRange.NoEndDate;
                            info.WeekDays = WeekDays.EveryDay;
                        }
                        break;
                    case "INTERVAL":
                        info.Periodicity = Convert.ToInt32(parts[1]);
                        break;
                    case "BYDAY":
                        // Matching is case-sensitive, so the mixed-case names inserted by earlier
                        // replacements never match a later two-letter code; "MO,WE" becomes
                        // "Monday,Wednesday", which Enum.Parse combines into one flags value.
                        if (parts[1].Contains("SU"))
                        {
                            parts[1] = parts[1].Replace("SU", "Sunday");
                        }
                        if (parts[1].Contains("MO"))
                        {
                            parts[1] = parts[1].Replace("MO", "Monday");
                        }
                        if (parts[1].Contains("TU"))
                        {
                            parts[1] = parts[1].Replace("TU", "Tuesday");
                        }
                        if (parts[1].Contains("WE"))
                        {
                            parts[1] = parts[1].Replace("WE", "Wednesday");
                        }
                        if (parts[1].Contains("TH"))
                        {
                            parts[1] = parts[1].Replace("TH", "Thursday");
                        }
                        if (parts[1].Contains("FR"))
                        {
                            parts[1] = parts[1].Replace("FR", "Friday");
                        }
                        if (parts[1].Contains("SA"))
                        {
                            parts[1] = parts[1].Replace("SA", "Saturday");
                        }
                        info.WeekDays = Enum.Parse<WeekDays>(parts[1], ignoreCase: true);
                        break;
                    case "COUNT":
                        // COUNT and UNTIL each set Range, so whichever appears last in the rule
                        // decides how the recurrence ends.
                        info.Range = RecurrenceRange.OccurrenceCount;
                        info.OccurrenceCount = Convert.ToInt32(parts[1]);
                        break;
                    case "BYMONTHDAY":
                        info.DayNumber = Convert.ToInt32(parts[1]);
                        break;
                    case "BYMONTH":
                        info.Month = Convert.ToInt32(parts[1]);
                        break;
                    case "UNTIL":
                        info.Range = RecurrenceRange.EndByDate;
                        // UNTIL must be in the compact yyyyMMddTHHmmssZ form, or ParseExact
                        // throws.
                        info.End = DateTime.ParseExact(parts[1], "yyyyMMddTHHmmssZ", CultureInfo.CurrentCulture);
                        break;
                }
            }

            return info;
        }
    }
}
