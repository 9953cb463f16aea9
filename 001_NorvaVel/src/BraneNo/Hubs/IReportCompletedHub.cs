/*
 * Declares one asynchronous callback that delivers a completion message as text.
 */
namespace BraneNo.Hubs;

public interface IReportCompletedHub
{
    Task CompletedAsync(string message);
}
