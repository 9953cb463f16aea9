/*
 * MDX result body: an array of axes and a one-dimensional array of cell data.
 */
namespace NorvaVel.Reports.Core.Models.MDX
{
    public class Result
    {
        public Axis[] Axes { get; set; }
        public CellData[] CellData { get; set; }
    }
}
