namespace NorvaVel.Reports.Core.Models;

/// <summary>
/// A stored report output as screens and APIs show it; Id and RoleId are replaced with their
/// protected forms before they leave the server.
/// </summary>
public class DataStorageViewModel
{
    public string Id { get; set; }
    public string ReportType { get; set; }
    public string ExportFileType { get; set; }
    public DateTime CreationDate { get; set; }
    public DateTime? ExpirationDate { get; set; }
    public string ReportViewId { get; set; }
    public string ReportName { get; set; }
    public string ShortURL { get; set; }
    public string UserId { get; set; }
    public string UserName { get; set; }
    public string RoleId { get; set; }
    public string RoleName { get; set; }
    public bool IsRole { get; set; }
    public bool IsDownloadable { get; set; }
    public bool IsDeleteEnabled { get; set; }
    public int ViewRolesId { get; set; }
    public int? ConnectionProfileId { get; set; }
    public string ConnectionProfileName { get; set; }
    public string ScheduleSubject { get; set; }
}
