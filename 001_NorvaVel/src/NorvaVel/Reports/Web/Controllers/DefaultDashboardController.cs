/*
 * Exposes the DevExpress dashboard, query builder, report designer and document viewer endpoints
 * behind ASP.NET Core authorization, with each subclass handing its work to its DevExpress base
 * class. The constructors receive their services from dependency injection and pass them straight
 * to the base, and each Invoke override returns the base result unchanged.
 */
using System.Threading.Tasks;
using DevExpress.AspNetCore.Reporting.QueryBuilder;
using DevExpress.AspNetCore.Reporting.QueryBuilder.Native.Services;
using DevExpress.AspNetCore.Reporting.ReportDesigner;
using DevExpress.AspNetCore.Reporting.ReportDesigner.Native.Services;
using DevExpress.AspNetCore.Reporting.WebDocumentViewer;
using DevExpress.AspNetCore.Reporting.WebDocumentViewer.Native.Services;
using DevExpress.DashboardAspNetCore;
using DevExpress.DashboardWeb;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Antiforgery;

namespace NorvaVel.Reports.Web.Controllers
{

    /// <summary>
    /// Authorize covers every dashboard action, so anonymous requests are refused before the
    /// DevExpress handler runs.
    /// </summary>
    [Authorize]
    public class DefaultDashboardController : DashboardController
    {


        /// <summary>
        /// The data protection provider defaults to null, so the controller can still be built when
        /// no provider is supplied.
        /// </summary>
        public DefaultDashboardController(DashboardConfigurator configurator, Microsoft.AspNetCore.DataProtection.IDataProtectionProvider dataProtectionProvider = null) : base(configurator, dataProtectionProvider)
        {
        }


    }


    // Report designer controllers
    [Authorize]
    public class WRv10QueryBuilderController : QueryBuilderController
    {
        public WRv10QueryBuilderController(IQueryBuilderMvcControllerService controllerService) : base(controllerService) { }

        /// <summary>
        /// Forwards the request to the DevExpress query builder handler without change.
        /// </summary>
        public override Task<IActionResult> Invoke()
        {
            return base.Invoke();
        }
    }

    [Authorize]
    public class WRv10ReportDesignerController : ReportDesignerController
    {
        public WRv10ReportDesignerController(IReportDesignerMvcControllerService controllerService) : base(controllerService) { }

        public override Task<IActionResult> Invoke()
        {
            return base.Invoke();
        }
    }

    [Authorize]
    public class WRv10WebDocumentViewerController : WebDocumentViewerController
    {
        public WRv10WebDocumentViewerController(IWebDocumentViewerMvcControllerService controllerService) : base(controllerService) { }

        public override Task<IActionResult> Invoke()
        {

            return base.Invoke();
        }
    }
}
