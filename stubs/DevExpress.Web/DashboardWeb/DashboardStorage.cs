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
    readonly Dictionary<string, XElement> dataSources = new Dictionary<string, XElement>();

    public void RegisterDataSource(string dataSourceName, XElement dataSource)
    {
        dataSources[dataSourceName] = dataSource;
    }
}
