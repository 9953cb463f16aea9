// Stand-in for DevExpress ASP.NET Core (no registry serves it): registers the services the viewer, designer and query builder controllers take.
using DevExpress.AspNetCore.Reporting.QueryBuilder.Native.Services;
using DevExpress.AspNetCore.Reporting.ReportDesigner.Native.Services;
using DevExpress.AspNetCore.Reporting.WebDocumentViewer.Native.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace DevExpress.AspNetCore;

public static class DevExpressServiceCollectionExtensions
{
    public static IServiceCollection AddDevExpressControls(this IServiceCollection services)
    {
        services.AddMemoryCache();
        services.TryAddSingleton<IWebDocumentViewerMvcControllerService, WebDocumentViewerMvcControllerService>();
        services.TryAddSingleton<IReportDesignerMvcControllerService, ReportDesignerMvcControllerService>();
        services.TryAddSingleton<IQueryBuilderMvcControllerService, QueryBuilderMvcControllerService>();
        return services;
    }
}
