/*
 * Pairs a tuple ID, read from the JSON key %ID, with a childSpec string.
 */
namespace NorvaVel.Reports.Core.Models.MDX
{
    public class TupleInfo
    {
        [Newtonsoft.Json.JsonProperty("%ID")]
        public string _ID { get; set; }
        public string childSpec { get; set; }
    }
}
