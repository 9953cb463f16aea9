using NorvaVel.Reports.Core.Models;

namespace NorvaVel.Reports.Web.Models;

/// <summary>
/// One report's assignments grouped for the assignments page, with their roles, types,
/// connections and access policies as lists and as text.
/// </summary>
public class ReportAssignmentSummaryViewModel
{
    public string SummaryKey { get; set; }
    public string Name { get; set; }
    public ReportItem[] Assignments { get; set; }
    public string[] Roles { get; set; }
    public string[] Types { get; set; }
    public string[] Connections { get; set; }
    public string[] Access { get; set; }
    public string RolesSummary { get; set; }
    public string TypesSummary { get; set; }
    public string ConnectionsSummary { get; set; }
    public string PolicySummary { get; set; }
}
