/*
 * Pairs an _ID string with a Text label for one axis entry.
 */
namespace NorvaVel.Reports.Core.Models.MDX
{
    public class AxesInfo
    {
        public string _ID { get; set; }
        public string Text { get; set; }
    }
}
