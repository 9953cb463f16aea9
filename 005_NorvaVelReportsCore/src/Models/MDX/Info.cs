/*
 * Status block of an MDX query response read by Newtonsoft: the JSON Error field maps to _Error,
 * alongside a timestamp, result counts, MDX text, query and cube keys, pivot, query type, listing
 * source and column and row counts.
 */
using Newtonsoft.Json;

namespace NorvaVel.Reports.Core.Models.MDX
{
    public class Info
    {
        [JsonProperty("Error")]
        public string _Error { get; set; }
        public string TimeStamp { get; set; }
        public int ResultsComplete { get; set; }
        public int PendingResults { get; set; }
        public string MDXText { get; set; }
        public string QueryKey { get; set; }
        public string CubeKey { get; set; }
        public string QueryID { get; set; }
        public string Cube { get; set; }
        public string Pivot { get; set; }
        public string QueryType { get; set; }
        public string ListingSource { get; set; }
        public int ColCount { get; set; }
        public int RowCount { get; set; }
    }
}
