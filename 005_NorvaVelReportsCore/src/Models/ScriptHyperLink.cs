/*
 * Names a worksheet cell together with the hyperlink target and display text placed there.
 */
namespace NorvaVel.Reports.Core.Models
{
    public class ScriptHyperLink
    {
        public string Worksheet { get; set; }
        public string Cell { get; set; }
        public string HyperLink { get; set; }
        public string Text { get; set; }
    }
}
