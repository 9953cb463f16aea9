/*
 * Top-level MDX response made of an Info block, an AxesInfo array and a Result.
 */
namespace NorvaVel.Reports.Core.Models.MDX
{
    public class MDXQueryResult
    {
        public Info Info { get; set; }
        public AxesInfo[] AxesInfo { get; set; }
        public Result Result { get; set; }
    }
}
