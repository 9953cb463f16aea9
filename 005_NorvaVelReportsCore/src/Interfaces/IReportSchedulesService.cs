/*
 * Declares report schedules per user and their executions. AddExecution takes a schedule id and
 * returns an int, and UpdateAfterExecution takes a schedule id, an execution id and an error flag
 * defaulting to false. The Check and Delete calls act by assignment ids or by report view id.
 * Reassignment moves schedules between two user ids.
 */
using NorvaVel.Reports.Core.Models;

namespace NorvaVel.Reports.Core.Interfaces
{
    public interface IReportSchedulesService
    {
        Task<IEnumerable<ReportSchedule>> GetSchedulesAsync(string userId);
        Result Delete(int scheduleId);
        Task<Result> AddAsync(ReportSchedule reportSchedule, IEnumerable<Parameter> paramtersValues);
        void ExecuteScheduledReports();
        void UpdateAfterExecution(int scheduledId, int executionId, bool error = false);
        int AddExecution(int scheduledId);

        Task<ReportSchedule> GetScheduleAndExecutionsAsync(int sheduleId);

        bool CheckUserReportScheduler(string userId);
        bool CheckAssignmentsReportScheduler(IEnumerable<int> assignmentIds);
        bool CheckReportScheduler(string reportViewId);
        void DeleteSchedulesByAssignments(IEnumerable<int> assignmentIds);
        void DeleteSchedulesByReport(string reportViewId);
        void ReassignScheduledReports(string oldUserId, string newUserId);
    }
}
