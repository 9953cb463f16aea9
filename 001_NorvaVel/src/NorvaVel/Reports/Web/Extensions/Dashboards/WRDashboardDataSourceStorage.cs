using DevExpress.Data;
using DevExpress.DashboardCommon;

namespace NorvaVel.Reports.Web.Extensions.Dashboards
{
    /// <summary>
    /// Holds the Dashboard Data Source Storage methods.
    /// </summary>
    public static class WRDashboardDataSourceStorage
    {
        /// <summary>
        /// One static storage instance is shared by every caller, so each call to Register adds to
        /// this same instance.
        /// </summary>
        static DevExpress.DashboardWeb.DataSourceInMemoryStorage dataSourceStorage = new DevExpress.DashboardWeb.DataSourceInMemoryStorage();

       /// <summary>
       /// Registers a Dashboard Data Source Storage. Returns a <see cref="DevExpress.DashboardWeb.DataSourceInMemoryStorage"/>.
       /// </summary>
		public static DevExpress.DashboardWeb.DataSourceInMemoryStorage Register()
        {
            // The name given to the data source must match the key it is registered under.
            DevExpress.DashboardCommon.DashboardObjectDataSource dataSource = new DevExpress.DashboardCommon.DashboardObjectDataSource("Object Data Source");
		    dataSourceStorage.RegisterDataSource("Object Data Source", dataSource.SaveToXml());

            return dataSourceStorage;
        }
	}
}
