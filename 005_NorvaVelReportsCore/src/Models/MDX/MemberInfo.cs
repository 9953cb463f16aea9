/*
 * Detail record for one MDX member, its ID taken from the JSON key %ID; apart from the integer
 * nodeNo, every field, the dimension, hierarchy and level numbers included, is held as a string.
 */
namespace NorvaVel.Reports.Core.Models.MDX
{
    public class MemberInfo
    {
        [Newtonsoft.Json.JsonProperty("%ID")]
        public string _ID { get; set; }
        public int nodeNo { get; set; }
        public string text { get; set; }
        public string dimName { get; set; }
        public string hierName { get; set; }
        public string levelName { get; set; }
        public string memberKey { get; set; }
        public string dimNo { get; set; }
        public string hierNo { get; set; }
        public string levelNo { get; set; }
        public string aggregate { get; set; }
        public string orSpec { get; set; }

    }
}
