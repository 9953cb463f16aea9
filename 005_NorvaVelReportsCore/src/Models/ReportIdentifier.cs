/*
 * Parses and builds a report id made of parts joined by "!!": view name, view id, source type,
 * source id and report type, then an optional in-memory flag and short URL. ToString writes all
 * seven parts in the order the string constructor reads them, and IsDashboard is derived from the
 * report type.
 */
using System;

namespace NorvaVel.Reports.Core.Models
{
    public class ReportIdentifier
    {
        private const string splitter = "!!";

        public ReportIdentifier(string dashboardId)
        {
            if (string.IsNullOrEmpty(dashboardId))
                throw new ArgumentNullException($"Report Id is required");

            // StringSplitOptions.None keeps empty parts, so each part stays at its fixed position;
            // empty components are not rejected here.
            var values = dashboardId.Split(new string[] { splitter }, StringSplitOptions.None);

            if (values.Length < 5)
                throw new ArgumentException($"Report Id is missing component");

            ViewName = values[0];
            ViewId = values[1];
            SourceType = values[2];
            SourceId = values[3];
            ReportType = values[4];
            // Only an exact "T" in the sixth part sets InMemory; "N", other text or a missing part
            // gives false. Parts after the seventh are ignored.
            InMemory = values.Length > 5 && values[5] == "T";

            if (values.Length >= 7)
            {
                ShortUrl = values[6];
            }

        }

        /// <summary>
        /// Only counts parts, so any text with four or more "!!" separators passes. Null or empty
        /// input throws rather than returning false.
        /// </summary>
        public static bool IsReportIdentifier(string dashboardId)
        {
            if (string.IsNullOrEmpty(dashboardId))
                throw new ArgumentNullException($"Report Id is required");

            var values = dashboardId.Split(new string[] { splitter }, StringSplitOptions.None);

            return (values.Length >= 5);
        }

        public ReportIdentifier(string viewName, string viewId, string sourceType, string sourceId, string reportType, bool inMemory, string shortUrl)
        {
            // Only the first four parts are checked, so report type and short URL may be empty.
            if (string.IsNullOrEmpty(viewName) || string.IsNullOrEmpty(viewId) || string.IsNullOrEmpty(sourceType) || string.IsNullOrEmpty(sourceId))
                throw new ArgumentException($"Report Id is missing component");

            ViewName = viewName;
            ViewId = viewId;
            SourceType = sourceType;
            SourceId = sourceId;
            ReportType = reportType;
            InMemory = inMemory;
            ShortUrl = shortUrl;
        }

        public override string ToString()
        {
            // Always writes seven parts, with T or N for InMemory. Example:
            // ("Sales","12","Db","7","Visualize",true,null) gives
            // "Sales!!12!!Db!!7!!Visualize!!T!!", where the null ShortUrl becomes empty.
            return $"{ViewName}{splitter}{ViewId}{splitter}{SourceType}{splitter}{SourceId}{splitter}{ReportType}{(InMemory ? $"{splitter}T" : $"{splitter}N")}{splitter}{ShortUrl}";
        }

        public string ViewName { get; }
        public string ViewId { get; }
        public string SourceId { get; }
        public string SourceType { get; }
        public bool InMemory { get; }
        public bool IsDashboard
        {
            get
            {
                if (string.IsNullOrEmpty(ReportType))
                    return false;

                return (ReportType == "Visualize");
            }
        }
        public string ReportType { get; private set; }
        public string ShortUrl { get; private set; }

        
    }
}
