// Stand-in for DevExpress XtraReports (no registry serves it): the report object model the project binds and exports.
namespace DevExpress.XtraReports.UI;

public class XtraReport
{
}
