/*
 * Maintenance notification settings: an on/off flag and a nullable NotifyEmails string.
 */
namespace NorvaVel.Reports.Core.Models.Options
{
    public class ApplicationMaintenanceOptions
    {
        public const string SECTION_NAME = "ApplicationMaintenance";
        public bool Notification { get; set; }
        public string? NotifyEmails { get; set; }
    }
}
