namespace NorvaVel.Reports.Web.Models;

/// <summary>
/// Response contract returned by the server-side AI endpoint to the shared Viewer AI UI.
/// </summary>
public class ViewerChatResponseViewModel
{
    /// <summary>
    /// May be null; ConversationReset tells the UI the previous conversation no longer applies.
    /// </summary>
    public string? ConversationId { get; set; }
    public string Message { get; set; }
    public string HtmlMessage { get; set; }

    public bool ConversationReset { get; set; }
}
