/*
 * One MDX cell: ID from the JSON key %ID, plus its logical value, format and formatted value, all
 * strings.
 */
namespace NorvaVel.Reports.Core.Models.MDX
{
    public class CellData
    {
        [Newtonsoft.Json.JsonProperty("%ID")]
        public string _ID { get; set; }
        public string ValueLogical { get; set; }
        public string Format { get; set; }
        public string ValueFormatted { get; set; }
    }
}
