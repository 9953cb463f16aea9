/*
 * Request and progress models for an import job. The request names the source by unique id,
 * database type and connection string, and each bool opts one category in, such as users, reports
 * or logs. The status gives a job id, running, completion and success flags, a whole-number
 * percent, the current step and a list of details.
 */
using System;
using System.Collections.Generic;

namespace NorvaVel.Reports.Core.Models
{
    public class WebReportsImportRequest
    {
        public string SourceUniqueId { get; set; }
        public string SourceDatabaseType { get; set; }
        public string SourceConnectionString { get; set; }
        public bool ImportConnectionProfiles { get; set; }
        public bool ImportConfigurationSettings { get; set; }
        public bool ImportApiKeys { get; set; }
        public bool ImportTenants { get; set; }
        public bool ImportEmail { get; set; }
        public bool ImportUdfs { get; set; }
        public bool ImportRoles { get; set; }
        public bool ImportUsers { get; set; }
        public bool ImportReports { get; set; }
        public bool ImportReportAssignments { get; set; }
        public bool ImportSchedules { get; set; }
        public bool ImportCompletedReports { get; set; }
        public bool ImportLogs { get; set; }
        public bool ImportStatistics { get; set; }
    }

    public class WebReportsImportStatus
    {
        public Guid JobId { get; set; }
        public bool IsRunning { get; set; }
        public bool IsComplete { get; set; }
        public bool Succeeded { get; set; }
        public int PercentComplete { get; set; }
        public string CurrentStep { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Starts empty, so details can be added without first creating the list.
        /// </summary>
        public List<string> Details { get; set; } = new List<string>();
    }
}
