namespace NorvaVel.Reports.Web.Models;

/// <summary>
/// The startup-notification form; the "2" keeps the names apart from the options' own.
/// </summary>
public class ApplicationMaintenanceViewModel
{
    public bool Notification2 { get; set; }
    public string NotifyEmails2 { get; set; }
}
