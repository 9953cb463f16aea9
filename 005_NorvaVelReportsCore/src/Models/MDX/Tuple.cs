/*
 * One MDX tuple: ID from the JSON key %ID, plus Member and MemberInfo arrays.
 */
using System;

namespace NorvaVel.Reports.Core.Models.MDX
{
    public class Tuple
    {
        [Newtonsoft.Json.JsonProperty("%ID")]
        public string _ID { get; set; }
        public Member[] Members { get; set; }
        public MemberInfo[] MemberInfo { get; set; }
    }
}
