/*
 * Adds report-name and parameter-JSON string fields to a report schedule.
 */
using NorvaVel.Reports.Core.Models;

namespace NorvaVel.Reports.Web.Controllers
{
	public class ReportScheduleViewModel : ReportSchedule
	{
		public string ParametersJSON { get; set; }
		public string ReportName { get; set; }	
}
}
