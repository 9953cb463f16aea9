// Stand-in for the DevExpress document viewer service (no registry serves it): keeps the reports viewer pages hand over until the viewer asks for them.
using DevExpress.XtraReports.UI;
using Microsoft.Extensions.Caching.Memory;

namespace DevExpress.AspNetCore.Reporting.WebDocumentViewer.Native.Services;

public interface IWebDocumentViewerMvcControllerService
{
    /// <summary>
    /// Keeps the bound report and returns the id the viewer page passes to Invoke as ?reportId=.
    /// </summary>
    string RegisterReport(XtraReport report);

    XtraReport GetReport(string reportId);
}

public class WebDocumentViewerMvcControllerService : IWebDocumentViewerMvcControllerService
{
    readonly IMemoryCache cache;

    public WebDocumentViewerMvcControllerService(IMemoryCache cache)
    {
        this.cache = cache;
    }

    public string RegisterReport(XtraReport report)
    {
        // A report not asked for within 20 minutes is dropped.
        string reportId = Guid.NewGuid().ToString("N");
        cache.Set("WebDocumentViewer_" + reportId, report, new MemoryCacheEntryOptions { SlidingExpiration = TimeSpan.FromMinutes(20) });
        return reportId;
    }

    public XtraReport GetReport(string reportId)
    {
        return string.IsNullOrEmpty(reportId) ? null : cache.Get<XtraReport>("WebDocumentViewer_" + reportId);
    }
}
