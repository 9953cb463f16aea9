// Stand-in for the DevExpress query builder service (no registry serves it): what the query builder controller is constructed with.
namespace DevExpress.AspNetCore.Reporting.QueryBuilder.Native.Services;

public interface IQueryBuilderMvcControllerService
{
}

public class QueryBuilderMvcControllerService : IQueryBuilderMvcControllerService
{
}
