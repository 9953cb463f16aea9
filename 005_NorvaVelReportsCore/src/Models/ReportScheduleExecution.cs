/*
 * Records one run of a schedule, with an optional schedule id and link and nullable start, end and
 * failure times.
 */
using System;

namespace NorvaVel.Reports.Core.Models
{
	public class ReportScheduleExecution
	{
		public int Id { get; set; }
		public int? ReportScheduleId { get; set; }
		public ReportSchedule ReportSchedule { get; set; }
		public DateTime? ExecutionStartedAt { get; set; }
		public DateTime? ExecutionEndedAt { get; set; }
		public DateTime? ExecutionFailedAt { get; set; }

	}

}
