// Stand-in for the DevExpress dashboard configurator (no registry serves it): holds the dashboard storage and raises DataLoading for a dashboard's data sources.
using System.Data;
using System.Xml.Linq;
using DevExpress.DataAccess.Web;

namespace DevExpress.DashboardWeb;

public class DashboardConfigurator
{
    IDashboardStorage dashboardStorage;

    public bool AllowExecutingCustomSql { get; set; }

    /// <summary>
    /// Not raised: the stand-in runs no data source queries of its own that could time out.
    /// </summary>
    public event EventHandler<ConfigureDataReloadingTimeoutEventArgs> ConfigureDataReloadingTimeout;

    public event EventHandler<DataLoadingEventArgs> DataLoading;

    /// <summary>
    /// Kept by the real designer's data source wizard; the stand-in has no wizard and takes its
    /// data only from DataLoading, so the provider is not used.
    /// </summary>
    public void SetConnectionStringsProvider(IDataSourceWizardConnectionStringsProvider provider)
    {
    }

    public void SetDashboardStorage(IDashboardStorage storage)
    {
        dashboardStorage = storage;
    }

    /// <summary>
    /// Loads the layout from the storage and raises DataLoading once for each child of its
    /// DataSources element (named by Name, else ComponentName); a null Data stays null.
    /// </summary>
    internal Dictionary<string, DataTable> LoadDashboardData(string dashboardId)
    {
        if (dashboardStorage == null)
            throw new InvalidOperationException("No dashboard storage is set.");

        XDocument layout = dashboardStorage.LoadDashboard(dashboardId);
        var data = new Dictionary<string, DataTable>();
        foreach (XElement source in layout?.Root?.Element("DataSources")?.Elements() ?? Enumerable.Empty<XElement>())
        {
            string name = (string)source.Attribute("Name") ?? (string)source.Attribute("ComponentName");
            if (string.IsNullOrEmpty(name))
                continue;
            var e = new DataLoadingEventArgs { DashboardId = dashboardId, DataSourceName = name };
            DataLoading?.Invoke(this, e);
            data[name] = e.Data;
        }
        return data;
    }
}

public class ConfigureDataReloadingTimeoutEventArgs : EventArgs
{
    public TimeSpan DataReloadingTimeout { get; set; }
}

public class DataLoadingEventArgs : EventArgs
{
    public string DashboardId { get; init; }

    public string DataSourceName { get; init; }

    public DataTable Data { get; set; }
}
