/*
 * Holds one instance of each MDX model type in one object; Tuple here is the MDX class, not
 * System.Tuple, since types in the enclosing namespace outrank imported ones.
 */
using System;

namespace NorvaVel.Reports.Core.Models.MDX
{
    public class QueryResults
    {
        public Info Info { get; set; }
        public AxesInfo AxesInfo { get; set; }
        public Member Member { get; set; }
        public MemberInfo MemberInfo { get; set; }
        public Tuple Tuple { get; set; }
        public TupleInfo TupleInfo { get; set; }
        public Axis Axis { get; set; }
        public CellData CellData { get; set; }
        public Result Result { get; set; }
        public MDXQueryResult MDXQueryResult { get; set; }
    }
}
