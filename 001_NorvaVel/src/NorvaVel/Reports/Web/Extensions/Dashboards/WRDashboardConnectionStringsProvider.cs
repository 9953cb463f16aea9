using System;
using System.Collections.Generic;
using System.Linq;
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.DataAccess.Web;
using NorvaVel.Reports.Core.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace NorvaVel.Reports.Web.Extensions.Dashboards
{
    /// <summary>
    /// Offers the connection profiles to the dashboard data source wizard by name. Dashboards get
    /// their data through DashboardConfigurator.DataLoading (IDashboardService), never by opening a
    /// connection of their own, so no connection parameters are handed out.
    /// </summary>
    public class WRDashboardConnectionStringsProvider : IDataSourceWizardConnectionStringsProvider
    {
        private readonly IServiceProvider serviceProvider;

        public WRDashboardConnectionStringsProvider(IConfiguration configuration, IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
        }

        public Dictionary<string, string> GetConnectionDescriptions()
        {
            using var scope = serviceProvider.CreateScope();
            var profiles = scope.ServiceProvider.GetRequiredService<IConnectionProfileService>().GetAvailableConnectionProfilesAsync().GetAwaiter().GetResult();
            return profiles.Select(p => p.Name).Distinct().ToDictionary(name => name, name => name);
        }

        public DataConnectionParametersBase GetDataConnectionParameters(string name) => null;
    }
}
