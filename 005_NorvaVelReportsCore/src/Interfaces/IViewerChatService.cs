/*
 * Sends one chat message with its context asynchronously, with optional cancellation.
 */
using NorvaVel.Reports.Core.Models.AI;

namespace NorvaVel.Reports.Core.Interfaces;

public interface IViewerChatService
{
    Task<ViewerChatResult> SendMessageAsync(ViewerChatContext context, CancellationToken cancellationToken = default);
}
