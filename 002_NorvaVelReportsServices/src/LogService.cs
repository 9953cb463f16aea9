using NorvaVel.Reports.Core.Extensions;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Database.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
namespace NorvaVel.Reports.Services
{
    public class LogService : ILogService<Log>
    {
        private readonly WebReportsDatabaseContext dbContext;
        private readonly ILogger<LogService> logger;

        public LogService(WebReportsDatabaseContext dbContext, ILogger<LogService> logger)
        {
            this.dbContext = dbContext;
            this.logger = logger;
        }

        public async Task<IEnumerable<Log>> GetLogsDetailsAsync(string? applicationType, DateTime start, DateTime end)
        {
            // Scheduled-job logs carry a scheduled job's name instead of a fixed
            // "Background" application type — resolve it back to the real type.
            var expanded = ScheduledJobLogAttribution.ExpandScheduledJobApplicationTypes(applicationType);
            // Both ends of the range are inclusive. The expanded type list is matched in the
            // database query.
            return ApplyScheduleAttribution(await dbContext.Logs.AsQueryable().Where(r => expanded.Contains(r.ApplicationType) && r.TimeStamp >= start && r.TimeStamp <= end).ToListAsync());
        }

        public async Task<IEnumerable<Log>> GetUserLogsDetailsAsync(string? userId, DateTime start, DateTime end)
        {
            // A null userId matches entries with no user.
            return ApplyScheduleAttribution(await dbContext.Logs.AsQueryable().Where(r => r.UserId == userId && r.TimeStamp >= start && r.TimeStamp <= end).ToListAsync());
        }
        public void CleanUpLogs(int days)
        {
            // Negating the count turns it into an offset into the past. A days value of 0 removes
            // everything up to now.
            int daysB4Required = days * -1;
            logger.LogApplication($"Removing logs before date: ({DateTime.Now.AddDays(daysB4Required)})");
            // The cutoff is inclusive and uses local time. With days = 30, every entry stamped at
            // or before now minus 30 days is loaded, and the whole batch is then removed in one
            // save.
            var logsToBeDeleted = dbContext.Logs.AsQueryable().Where(r => r.TimeStamp <= DateTime.Now.AddDays(daysB4Required)).ToList();
            //check if there are any to be deleted
            if (logsToBeDeleted.Any())
            {
                logger.LogApplication($"Number of logs to be removed: ({logsToBeDeleted.Count})");
                //There are so remove these entries
                dbContext.RemoveRange(logsToBeDeleted);
                // When nothing matches, no save happens.
                dbContext.SaveChanges();
                return;
            }
        }

        // Read Schedule Name(...) subjects into ScheduleSubject and strip the sentinel token from Message, so
        // Schedule log rows show the subject separately and a "Export Xlsx - <subject>" message isn't double the subject.
        private static IEnumerable<Log> ApplyScheduleAttribution(IEnumerable<Log> logs)
        {
            foreach (var log in logs)
            {
                log.ScheduleSubject = ScheduleAttribution.ReadScheduleSubject(log.Message);
                // The subject must be read before the marker is stripped, because stripping
                // removes the token the subject is parsed from.
                log.Message = ScheduleAttribution.StripScheduleMarker(log.Message);
            }
            // Entries are changed in place, and the same sequence is returned.
            return logs;
        }
    }
}
