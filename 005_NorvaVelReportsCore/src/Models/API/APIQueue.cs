/*
 * Describes a report queue request sent through the API: the user, report, type and connection,
 * whether to download and in which export type, an optional role to queue for, and a list of
 * name-value parameters.
 */
using System.Collections.Generic;
using DevExpress.XtraReports.UI;

namespace NorvaVel.Reports.Core.Models.API
{
    public class APIQueue
    {
        public string User { get; set; }
        public string Report { get; set; }
        public string Type { get; set; }
        public string Connection { get; set; }
        public bool Download { get; set; }
        public string ExportType { get; set; }
        public bool QueueForRole { get; set; }
        public string Role { get; set; }
        public List<APIQueueParameter> Parameters { get; set; }
    }

    public class APIQueueParameter
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
