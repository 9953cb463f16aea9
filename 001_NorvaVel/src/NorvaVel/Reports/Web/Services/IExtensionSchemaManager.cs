/*
 * Declares one asynchronous apply operation whose cancellation token defaults to none.
 */
namespace NorvaVel.Reports.Web.Services;

public interface IExtensionSchemaManager
{
    Task ApplyAsync(CancellationToken cancellationToken = default);
}
