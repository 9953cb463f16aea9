// Stand-in for the DevExpress document viewer back end (no registry serves it): shows a report the viewer page handed over as its PDF export.
using DevExpress.AspNetCore.Reporting.WebDocumentViewer.Native.Services;
using Microsoft.AspNetCore.Mvc;

namespace DevExpress.AspNetCore.Reporting.WebDocumentViewer;

public abstract class WebDocumentViewerController : Controller
{
    readonly IWebDocumentViewerMvcControllerService controllerService;

    protected WebDocumentViewerController(IWebDocumentViewerMvcControllerService controllerService)
    {
        this.controllerService = controllerService;
    }

    /// <summary>
    /// Answers ?reportId= (the id RegisterReport gave the viewer page) with the bound report
    /// exported to PDF and shown inline; an unknown or expired id gets 404.
    /// </summary>
    public virtual Task<IActionResult> Invoke()
    {
        var report = controllerService.GetReport(Request.Query["reportId"]);
        if (report == null)
            return Task.FromResult<IActionResult>(NotFound("The report is no longer available; open it again."));

        var stream = new MemoryStream();
        report.ExportToPdf(stream);
        stream.Position = 0;
        return Task.FromResult<IActionResult>(File(stream, "application/pdf"));
    }
}
