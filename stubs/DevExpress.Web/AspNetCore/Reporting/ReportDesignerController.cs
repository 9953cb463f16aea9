// Stand-in for the DevExpress report designer back end (no registry serves it): the designer is not rebuilt, so it answers 501.
using DevExpress.AspNetCore.Reporting.ReportDesigner.Native.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace DevExpress.AspNetCore.Reporting.ReportDesigner;

public abstract class ReportDesignerController : Controller
{
    protected ReportDesignerController(IReportDesignerMvcControllerService controllerService)
    {
    }

    public virtual Task<IActionResult> Invoke()
    {
        return Task.FromResult<IActionResult>(StatusCode(StatusCodes.Status501NotImplemented, "The report designer is not available in this build."));
    }
}
