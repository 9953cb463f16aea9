/*
 * Pairs a subreport name with a report name.
 */
namespace NorvaVel.Reports.Core.Models.Views
{
    public class SubReportLink
    {
        public string SubReport { get; set; }
        public string Report { get; set; }
}
}
