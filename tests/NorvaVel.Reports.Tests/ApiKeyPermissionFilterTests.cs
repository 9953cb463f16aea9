using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NorvaVel.Reports.API.Controllers;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Services;
using NorvaVel.Reports.Services.Profiles;
using NorvaVel.Reports.Web.Controllers.Base;
using SolriLor;
using Xunit;

namespace NorvaVel.Reports.Tests;

/// <summary>
/// Needs the MariaDB of scripts/mariadb.sh, or a server named by WEBREPORTS_TEST_MYSQL.
/// </summary>
public class ApiKeyPermissionFilterTests
{
    [Fact]
    public void AKeyReachesOnlyTheActionsItsPermissionsCover()
    {
        var connection = TestDatabase.Fresh();
        IConfiguration configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["DatabaseType"] = "MYSQL",
            ["ConnectionStrings:DefaultConnection"] = connection.ConnectionString
        }).Build();
        var services = new ServiceCollection();
        new Startup(configuration).ConfigureServices(services);
        using var provider = services.BuildServiceProvider();
        using var scope = provider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<WebReportsDatabaseContext>();

        try
        {
            db.Database.Migrate();
            var keys = new APIKeysService(db, NullLogger<APIKeysService>.Instance, AutoMapperConfiguration.Create(NullLoggerFactory.Instance), null, null);
            keys.Add(new APIKeysViewModel { Name = "queue-only", Key = "k-1", KeyType = ApiKeyType.Management, PermissionMask = ApiKeyPermission.ReportsQueue });
            var filter = new ApiKeyPermissionFilter(keys, NullLogger<ApiKeyPermissionFilter>.Instance);

            IActionResult Authorize(string action)
            {
                var httpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("API_KEY", "queue-only")], "ApiKey")) };
                var descriptor = new ControllerActionDescriptor { MethodInfo = typeof(APIWebReportController).GetMethod(action) };
                var context = new AuthorizationFilterContext(new ActionContext(httpContext, new RouteData(), descriptor), []);
                filter.OnAuthorization(context);
                return context.Result;
            }

            Assert.Null(Authorize(nameof(APIWebReportController.QueueReport)));
            var refused = Assert.IsType<ContentResult>(Authorize(nameof(APIWebReportController.GetLogs)));
            Assert.Equal((403, "This API key lacks the \"View Logs\" permission."), (refused.StatusCode, refused.Content));
        }
        finally
        {
            db.Database.EnsureDeleted();
        }
    }
}
