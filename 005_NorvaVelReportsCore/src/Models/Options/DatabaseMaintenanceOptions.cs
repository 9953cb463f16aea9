/*
 * Database maintenance notification settings: a decimal threshold, an on/off flag and a nullable
 * NotifyEmails string.
 */
namespace NorvaVel.Reports.Core.Models.Options
{
    public class DatabaseMaintenanceOptions
    {
        public const string SECTION_NAME = "DatabaseMaintenance";
        public decimal NotificationThreshold { get; set; }
        public bool Notification { get; set; }
        public string? NotifyEmails { get; set; }


    }
}
