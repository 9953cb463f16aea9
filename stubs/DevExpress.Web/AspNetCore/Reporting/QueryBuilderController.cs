// Stand-in for the DevExpress query builder back end (no registry serves it): the query builder is not rebuilt, so it answers 501.
using DevExpress.AspNetCore.Reporting.QueryBuilder.Native.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace DevExpress.AspNetCore.Reporting.QueryBuilder;

public abstract class QueryBuilderController : Controller
{
    protected QueryBuilderController(IQueryBuilderMvcControllerService controllerService)
    {
    }

    public virtual Task<IActionResult> Invoke()
    {
        return Task.FromResult<IActionResult>(StatusCode(StatusCodes.Status501NotImplemented, "The query builder is not available in this build."));
    }
}
