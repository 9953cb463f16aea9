/*
 * Declares dashboard reads keyed by a string id: one named data source as a DataTable, and a
 * standard or custom layout as an XDocument.
 */
using System.Data;
using System.Xml.Linq;
using NorvaVel.Reports.Core.Models;

namespace NorvaVel.Reports.Core.Interfaces;

public interface IDashboardService
{
    DataTable GetDashboardDataSource(string dashboardId, string datasource);
    XDocument GetDashboardLayout(string dashboardId);
    XDocument GetCustomDashboardLayout(string dashboardId);
}
