/*
 * Backs the dashboard designer's storage: it lists dashboards, loads a layout by ID, and saves or
 * adds layouts, each through services resolved from a fresh dependency-injection scope. Loading
 * treats report identifiers differently from custom dashboards. For a report identifier, stored
 * parameter values are written into the layout, which is then cached briefly; a custom dashboard
 * is looked up by name, and any other ID gets an empty dashboard. Saving and adding both store the
 * serialized XML through MaintainReport, under the layout's title or the given name.
 */
using DevExpress.DashboardCommon;
using DevExpress.DashboardWeb;
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;

namespace NorvaVel.Reports.Web.Extensions.Dashboards
{
    /// <summary>
    /// Holds the methods used to get, save and add dashboards to the database.
    /// </summary>
    public class WRDashboardStorage : IEditableDashboardStorage
    {
        /// <summary>
        /// These service fields are overwritten with scoped instances on each layout load, so they must
        /// not be used after that call's scope is disposed.
        /// </summary>
        IDashboardService? dashboardService;
        IReportService? reportService;
        IDataStoragesService? dataStoragesService;
        readonly System.IServiceProvider serviceProvider;
        readonly IMemoryCache cache;
        /// <summary>
        /// Sliding expiration, in seconds, for cached report-dashboard layouts; a layout left
        /// unread for 5 seconds is evicted.
        /// </summary>
        const int _slidingExpirationForLayout = 5;

        /// <summary>
        /// Serializes LoadDashboard calls, since each one reassigns the shared service fields.
        /// </summary>
        readonly object layoutLock = new object();

        public WRDashboardStorage(IServiceProvider serviceProvider, IMemoryCache cache, IReportService reportService)
        {
            this.serviceProvider = serviceProvider;
            this.cache = cache;
            // Only this injected instance is set here; LoadDashboard later replaces it, and the
            // other methods use their own scoped copy.
            this.reportService = reportService;
        }

		/// <summary>
		/// A method that returns all available dashboards IDs and names.
		/// </summary>
		public IEnumerable<DashboardInfo> GetAvailableDashboardsInfo()
        {
            // The local reportService below hides the field and is disposed together with this
            // scope.
            using var scope = serviceProvider.CreateScope();
            var reportService = scope.ServiceProvider.GetService<IReportService>();
            IDictionary<string, string> availabelDashboards = reportService.GetAvailableDashboardsID();

            var list2 = new List<DashboardInfo>();
            foreach (KeyValuePair<string, string> pair in availabelDashboards)
            {
                list2.Add(new DashboardInfo
                {
                    ID = pair.Key,
                    Name = pair.Value,
                });           
            }
            return list2;
        }

		/// <summary>
		/// A method that loads a <see cref="XDocument"/> based on a dashboard ID.
		/// </summary>
		XDocument IDashboardStorage.LoadDashboard(string dashboardID)
        {
            XDocument dash = null;

            // The layout XML is deserialized inside DevExpress's trusted-deserialization block;
            // dash is assigned inside the lambda and returned after it.
            DevExpress.Utils.DeserializationSettings.InvokeTrusted(() =>
            {
                lock (layoutLock)
                {
                    using var scope = serviceProvider.CreateScope();
                    dashboardService = scope.ServiceProvider.GetService<IDashboardService>();
                    reportService = scope.ServiceProvider.GetService<IReportService>();
                    dataStoragesService = scope.ServiceProvider.GetService<IDataStoragesService>();
                    ReportIdentifier ident = new ReportIdentifier(dashboardID);
                    // Parameter values are first read from memory by the short URL; for
                    // identifiers not marked in-memory, the stored values of the source ID replace
                    // them.
                    var pars = dataStoragesService.GetParametersValuesFromMemory(ident.ShortUrl);
                    if (!ident.InMemory)
                        pars = dataStoragesService.GetParametersValues(ident.SourceId, null);

                    if (ReportIdentifier.IsReportIdentifier(dashboardID))
                    {
                        string cacheKey = "DashboardLayout_" + dashboardID;

                        // A cache hit returns the layout as it was when cached, with the parameter
                        // values applied at that time; the values fetched above are not applied
                        // again.
                        if (cache.TryGetValue(cacheKey, out dash))
                        {
                            return;
                        }
                        dash = dashboardService.GetDashboardLayout(dashboardID);
                        DevExpress.DashboardCommon.Dashboard d = new DevExpress.DashboardCommon.Dashboard();
                        d.LoadFromXDocument(dash);
                        foreach(var par in pars)
                        {
                            for (int i = 0; i < d.Parameters.Count; i++)
                            {
                                // Stored names may carry question marks, so "?Region" matches the
                                // dashboard parameter "Region"; each stored value sets at most the
                                // first matching parameter.
                                if (par.Name.Replace("?", "") == d.Parameters[i].Name)
                                {
                                    try
                                    {
                                        // The value is QueryValue with every occurrence of
                                        // ObjectIdentifier removed; if the parameter rejects the
                                        // assignment, the exception is swallowed and the earlier
                                        // value stays.
                                        d.Parameters[i].Value = par.QueryValue.Replace(par.ObjectIdentifier, "");
                                        break;
                                    }
                                    catch (Exception)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                        dash = d.SaveToXDocument();

                        cache.Set(cacheKey, dash, new MemoryCacheEntryOptions
                        {
                            SlidingExpiration = TimeSpan.FromSeconds(_slidingExpirationForLayout)
                        });
                        return;
                    }
                    else if (reportService.IsCustomDashboardDefined(dashboardID))
                    {
                        string cdName = reportService.GetCustomDashboardName(dashboardID);
                        dash = dashboardService.GetCustomDashboardLayout(cdName);
                        return;
                    }
                    else
                    {
                        // Any other ID gets a new, empty dashboard layout.
                        dash = new DevExpress.DashboardCommon.Dashboard().SaveToXDocument();
                    }
                    return;
                }
            });
            return dash;
        }

		/// <summary>
		/// A method to save dashboards to the database based on a Dashboard ID.
		/// </summary>
		public void SaveDashboard(string dashboardID, XDocument dashboardDoc)
        {
			using var scope = serviceProvider.CreateScope();
            var reportService = scope.ServiceProvider.GetService<IReportService>();
            // The layout is parsed only to read its title, which is stored as the report name
            // together with the unmodified XML.
            DevExpress.DashboardCommon.Dashboard d = new DevExpress.DashboardCommon.Dashboard();
            d.LoadFromXDocument(dashboardDoc);
			reportService.MaintainReport(dashboardID, d.Title.Text, dashboardDoc.ToString());
        }

		/// <summary>
		/// A method to add dashboards to a dashboard storage based on the <see cref="XDocument"/> and a name.
		/// </summary>
		public string AddDashboard(XDocument dashboardDoc, string dashboardName)
        {
            // A new GUID string becomes the dashboard ID and is returned to the caller.
            string dashboardID = Guid.NewGuid().ToString();
			using (var scope = serviceProvider.CreateScope())
			{
				var reportService = scope.ServiceProvider.GetService<IReportService>();
				reportService.MaintainReport(dashboardID, dashboardName, dashboardDoc.ToString());
			}
            return dashboardID;
        }
    }
}
