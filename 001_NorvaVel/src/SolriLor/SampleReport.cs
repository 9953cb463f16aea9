using DevExpress.XtraReports.UI;

namespace SolriLor
{
    /// <summary>
    /// The empty sample report shown by Home/Report.
    /// </summary>
    public class SampleReport : XtraReport
    {
    }
}
