/*
 * One MDX axis: Newtonsoft maps the JSON key %ID to _ID; Tuple here is the MDX class, not
 * System.Tuple.
 */
using System;

namespace NorvaVel.Reports.Core.Models.MDX
{
    public class Axis
    {
        [Newtonsoft.Json.JsonProperty("%ID")]
        public string _ID { get; set; }
        public Tuple[] Tuples { get; set; }
        public TupleInfo[] TupleInfo { get; set; }
    }
}
