/*
 * Report-visualization controller for authenticated external callers. It hands every injected
 * service straight to BaseVisualizeController and adds only a permission-denied page.
 */
using AutoMapper;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Options;
using NorvaVel.Reports.Web.Controllers.Base;
using DevExpress.AspNetCore.Reporting.QueryBuilder;
using DevExpress.AspNetCore.Reporting.ReportDesigner;
using DevExpress.AspNetCore.Reporting.WebDocumentViewer;
using DevExpress.XtraReports.UI;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace NorvaVel.Reports.Web.Controllers
{
	/// <summary>
	/// Every action here, PermissionDenied included, requires an authenticated user.
	/// </summary>
	[Authorize]
    public class VisualizeExternalController : BaseVisualizeController
    {
        /// <summary>
        /// The constructor keeps no state of its own and passes all eleven dependencies to the base
        /// class in the order they arrive. IOptionsSnapshot supplies the API settings as they stand
        /// for the current request, because controllers are created per request.
        /// </summary>
        public VisualizeExternalController(ILogger<VisualizeController> logger, IParametersService parametersService, IDataProtectionProvider provider, IKeyVaultService vaultService, IHttpContextAccessor httpContext, IDataStoragesService dataStoragesService, IView viewService, IBindFRService bindFRService, IAvailableReports availableReports, IConfiguration configuration, IOptionsSnapshot<APISettingsOptions> apiSettingsOptions)
            : base(logger, parametersService, provider, vaultService, httpContext, dataStoragesService, viewService, bindFRService, availableReports, configuration, apiSettingsOptions)
        {
        }

        // Permission Denied Page shown when a user is denied access to an API Action Method route like Publishing a report, or viewing report assignments. 
        [HttpGet]
        public IActionResult PermissionDenied() => View();

	}
}
