// Stand-in for DevExpress dashboard routing (no registry serves it): sends requests under a route prefix to the dashboard controller.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;

namespace DevExpress.DashboardAspNetCore;

public static class DashboardRouteExtensions
{
    /// <summary>
    /// Example: MapDashboardRoute("api/dashboard", "DefaultDashboard") routes
    /// api/dashboard/Data?dashboardId=... to DefaultDashboardController.Data.
    /// </summary>
    public static ControllerActionEndpointConventionBuilder MapDashboardRoute(this IEndpointRouteBuilder endpoints, string routePrefix, string controllerName)
    {
        return endpoints.MapControllerRoute("Dashboard_" + controllerName, routePrefix + "/{action}", new { controller = controllerName });
    }
}
