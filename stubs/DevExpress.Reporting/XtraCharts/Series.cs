// Stand-in for DevExpress XtraCharts (no registry serves it): a chart series.
namespace DevExpress.XtraCharts;

public class Series
{
    public string Name { get; set; }
    public object DataSource { get; set; }
}
