/*
 * Serves the log viewer page and the DevExtreme grid endpoints that read log entries for a date
 * range. Each data action reads startDate and endDate through the base controller's GetParameter,
 * converts them with Convert.ToDateTime, asks ILogService for matching entries and lets
 * DataSourceLoader apply the grid's paging, sorting and filtering. Service calls finish through
 * GetAwaiter().GetResult(), so each action completes synchronously and a failure surfaces as the
 * original exception, not an AggregateException. Any signed-in user may read their own logs; the
 * other data endpoints need the Admin role.
 */
using NorvaVel.Reports.Core.Extensions;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Database.Entities;
using NorvaVel.Reports.Web.Controllers.Base;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;

namespace NorvaVel.Reports.Web.Controllers
{
    /// <summary>
    /// The class-level attribute requires a signed-in user for every action, and the method
    /// attributes add the Admin role where present.
    /// </summary>
    [Authorize]
    public class LogsController : BaseController
    {
        private readonly ILogService<Log> logService;

        public LogsController(ILogService<Log> logService)
        {
            this.logService = logService;
        }

        public IActionResult Index()
        {
            return View();
        }
        [HttpGet]
        [Authorize]
        public object GetCurrentUserLogs(DataSourceLoadOptions loadOptions)
        {
            // This URI is the standard name-identifier claim type, the same value as
            // ClaimTypes.NameIdentifier. If the claim is absent, userId is null and is passed to
            // the service as is.
            var userId = User.FindFirstValue(
                "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier");

            var startDate = GetParameter<string>("startDate");
            var endDate = GetParameter<string>("endDate");

            // Convert.ToDateTime turns a null string into DateTime.MinValue, so a missing
            // parameter becomes the earliest date. Text that is not a date throws FormatException,
            // and parsing follows the current culture.
            var start = Convert.ToDateTime(startDate);
            var end = Convert.ToDateTime(endDate);

            var result = logService.GetUserLogsDetailsAsync(userId, start, end).GetAwaiter().GetResult();

            return DataSourceLoader.Load(result, loadOptions);
        }

        [HttpGet]
        [Authorize(Roles = "Admin")]
        public object GetUnhandledExceptions(DataSourceLoadOptions loadOptions)
        {
            var startDate = GetParameter<string>("startDate");
            var endDate = GetParameter<string>("endDate");
            var start = Convert.ToDateTime(startDate);
            var end = Convert.ToDateTime(endDate);

            // Passes null as the first argument, the same as GetLogs; the two actions differ only
            // by the filter below.
            var result = logService.GetLogsDetailsAsync(null, start, end).GetAwaiter().GetResult();

            // Keeps only entries whose Exception text is not blank; for example, an entry with an
            // Exception of " " is dropped.
            var filtered = result.Where(l => !string.IsNullOrWhiteSpace(l.Exception));

            return DataSourceLoader.Load(filtered, loadOptions);
        }

        [HttpGet]
        [Authorize(Roles = "Admin")]
        public object GetLogsForWebReportsV10(DataSourceLoadOptions loadOptions)
        {
            var startDate = GetParameter<string>("startDate");
            var endDate = GetParameter<string>("endDate");

            var start = Convert.ToDateTime(startDate);
            var end = Convert.ToDateTime(endDate);

            // Passes the fixed value "WebReports" as the first argument where GetLogs passes null.
            var result = logService.GetLogsDetailsAsync("WebReports", start, end).GetAwaiter().GetResult();

            return DataSourceLoader.Load(result, loadOptions);
        }

        [HttpGet]
        [Authorize(Roles = "Admin")]
        public object GetLogsForApplication(DataSourceLoadOptions loadOptions)
        {
            var startDate = GetParameter<string>("startDate");
            var endDate = GetParameter<string>("endDate");

            var start = Convert.ToDateTime(startDate);
            var end = Convert.ToDateTime(endDate);

            // Passes the fixed value "Executions" as the first argument where GetLogs passes null.
            var result = logService.GetLogsDetailsAsync("Executions", start, end).GetAwaiter().GetResult();

            return DataSourceLoader.Load(result, loadOptions);
        }

        [HttpGet]
        [Authorize(Roles = "Admin")]
        public object GetLogs(DataSourceLoadOptions loadOptions)
        {
            var startDate = GetParameter<string>("startDate");
            var endDate = GetParameter<string>("endDate");

            var start = Convert.ToDateTime(startDate);
            var end = Convert.ToDateTime(endDate);

            // With a null first argument and no filter, every entry the service returns for the
            // range goes to the grid.
            var result = logService.GetLogsDetailsAsync(null, start, end).GetAwaiter().GetResult();

            return DataSourceLoader.Load(result, loadOptions);
        }
    }
}
