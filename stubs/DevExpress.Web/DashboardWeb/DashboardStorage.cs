// Stand-in for the DevExpress dashboard storage contracts (no registry serves them): what the project's dashboard storage implements.
using System.Xml.Linq;

namespace DevExpress.DashboardWeb;

public interface IDashboardStorage
{
    IEnumerable<DashboardInfo> GetAvailableDashboardsInfo();

    XDocument LoadDashboard(string dashboardID);

    void SaveDashboard(string dashboardID, XDocument dashboard);
}

public interface IEditableDashboardStorage : IDashboardStorage
{
    string AddDashboard(XDocument dashboard, string dashboardName);
}

public class DashboardInfo
{
    public string ID { get; set; }

    public string Name { get; set; }
}

public class DataSourceInMemoryStorage
{
    /// <summary>
    /// Kept by the real designer's data source list; the stand-in has no designer and takes its
    /// data only from DataLoading, so the data source is not kept.
    /// </summary>
    public void RegisterDataSource(string dataSourceName, XElement dataSource)
    {
    }
}
