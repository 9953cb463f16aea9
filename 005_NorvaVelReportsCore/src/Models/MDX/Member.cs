/*
 * One MDX member: ID taken from the JSON key %ID, plus its name.
 */
using Newtonsoft.Json;

namespace NorvaVel.Reports.Core.Models.MDX
{
    public class Member
    {
        [JsonProperty("%ID")]
        public string _ID { get; set; }
        public string Name { get; set; }
    }
}
