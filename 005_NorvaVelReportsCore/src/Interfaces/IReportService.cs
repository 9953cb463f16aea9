/*
 * Declares custom dashboard handling: storing a named definition under a unique id, checking or
 * naming one by id, and listing ids mapped to strings.
 */
using System.Collections.Generic;
namespace NorvaVel.Reports.Core.Interfaces
{
    public interface IReportService
    {
        void MaintainReport(string uniqueId, string dashboardName, string dashboardDefinition);
        bool IsCustomDashboardDefined(string dashboardID);
        IDictionary<string, string> GetAvailableDashboardsID();
        string GetCustomDashboardName(string dashboardID);
    }
}
