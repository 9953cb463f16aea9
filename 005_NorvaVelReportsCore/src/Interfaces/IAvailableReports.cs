/*
 * Declares the report assignment contract built around ReportItem. Assignments are added and
 * deleted with a Result returned, and can be listed for one user (optionally including role
 * assignments), for everyone, or by report name, and found by id or by user, name, connection and
 * type. ReportManagement entries are read, updated and deleted by string key. It also reports the
 * execution rights for a report and user with an optional storage id, picks a default report type,
 * and tells whether a role has any report assignment.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.API;

namespace NorvaVel.Reports.Core.Interfaces
{
    public interface IAvailableReports
    {
        Task<Result> DeleteReportsAssignments(int[] ids);
        Task<Result> AddReportAssignment(ReportItem assignment);
        Task<IEnumerable<ReportItem>> GetReportsAssignmentsAsync(string userId, bool includeRoles = true);
        Task<ReportItem> GetReportAsync(ReportItem reportQuery);
        Task<IEnumerable<ReportItem>> GetReportsNamesAsync();
        ReportItem GetReportAssignments(int assigmentId);
        Task<ReportItem> FindReportAssignmentsAsync(string userId, string name, string connName, string type);
        Task<IEnumerable<ReportManagement>> GetReportsManagementAsync();
        void DeleteReportsManagement(string key);
        string GetReportInfo(string key);
        ExecutionRights GetRights(string reportId, string userId, string storageId = null);
        IEnumerable<ReportItem> GetAllReportsAssignments(bool includeRoles = true);
        string GetDefaultReportType(ReportItem reportQuery);
        void UpdateReportsManagement(ReportManagement value);
        bool IsRoleAssignedToReports(string roleId);
    }
}
