using System.Net;
using System.Security.Claims;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace NorvaVel.Reports.Web.Controllers.Base
{
    /// <summary>
    /// Keeps the report-designer API to keys that may use it (Report Designer keys and untyped
    /// legacy keys). The key is found as AllowedHostsActionFilter finds it: by the API_KEY claim,
    /// else by the Publisher claim; a request with no such key is refused.
    /// </summary>
    public sealed class ReportDesignerApiKeyTypeFilter : IAsyncActionFilter
    {
        private readonly IAPIKeysService apiKeysService;

        public ReportDesignerApiKeyTypeFilter(IAPIKeysService apiKeysService)
        {
            this.apiKeysService = apiKeysService;
        }

        public Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            var user = context.HttpContext.User;
            var apiKey = apiKeysService.GetAPIKey(user.FindFirstValue("API_KEY")) ?? apiKeysService.GetAPIKey(user.FindFirstValue("Publisher"));
            if (apiKey == null || !ApiKeyTypePolicy.AllowsReportDesignerApi(apiKey.KeyType))
            {
                context.Result = new StatusCodeResult((int)HttpStatusCode.Forbidden);
                return Task.CompletedTask;
            }
            return next();
        }
    }
}
