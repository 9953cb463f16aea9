// Stand-in for the DevExpress dashboard back end (no registry serves it): answers a dashboard's data, supplied by the DataLoading handlers, as JSON.
using System.Data;
using DevExpress.DashboardWeb;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc;

namespace DevExpress.DashboardAspNetCore;

public abstract class DashboardController : Controller
{
    readonly DashboardConfigurator configurator;

    protected DashboardController(DashboardConfigurator configurator, IDataProtectionProvider dataProtectionProvider)
    {
        this.configurator = configurator;
    }

    /// <summary>
    /// GET {route prefix}/Data?dashboardId=: for each data source the dashboard layout names,
    /// { "name": [ { "column": value, ... }, ... ] }; a source whose handler gave no data gets null.
    /// </summary>
    [HttpGet]
    public virtual IActionResult Data(string dashboardId)
    {
        var result = new Dictionary<string, List<Dictionary<string, object>>>();
        foreach (var source in configurator.LoadDashboardData(dashboardId))
        {
            result[source.Key] = source.Value?.Rows.Cast<DataRow>()
                .Select(row => source.Value.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => row.IsNull(c) ? null : row[c]))
                .ToList();
        }
        return Json(result);
    }
}
