/*
 * Describes one saved report schedule: time window and recurrence texts, the assignment, action
 * and export type, the target user and emails, parameters as bytes, and the executions recorded
 * for it.
 */
using System.Collections.Generic;

namespace NorvaVel.Reports.Core.Models
{
    public class ReportSchedule
    {
        public int Id { get; set; }
        public string Text { get; set; }
        public string Description { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public bool AllDay { get; set; }
        public string RecurrenceRule { get; set; }
        public string RecurrenceException { get; set; }
        public string AssignmentId { get; set; }

        public string ActionType { get; set; }
        public byte[] Parameters { get; set; }
        public string ExportFileType { get; set; } // FileType.ExportFileType
        public string UserId { get; set; }
        public string Emails { get; set; }

        public virtual ICollection<ReportScheduleExecution> Executions { get; set; }
    }
}
