// Stand-in for DevExpress XtraReports (no registry serves it): a report parameter.
namespace DevExpress.XtraReports.Parameters;

public class Parameter
{
    public string Name { get; set; }
    public object Value { get; set; }
}
