namespace NorvaVel.Reports.Web.Models;

/// <summary>
/// Configuration and strongly typed options used to render the shared Viewer AI
/// conversation partial for either a Visualize report or a Dashboard item.
/// </summary>
public class ViewerChatViewModel
{
    /// <summary>
    /// When false, DisabledReason is the text meant to explain the unavailable state.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Explains why Viewer AI is unavailable.
    /// </summary>
    public string? DisabledReason { get; set; }
    public string ViewerType { get; set; }
    public string Title { get; set; }
    public string Subtitle { get; set; }
    public string MessagePlaceholder { get; set; }
    public string InitialPrompt { get; set; }

    /// <summary>
    /// Id through InMemory mirror the request model's fields so the rendered partial can send them
    /// back unchanged with each message.
    /// </summary>
    public string? Id { get; set; }
    public string? StorageId { get; set; }
    public string? RoleId { get; set; }
    public string? Type { get; set; }
    public bool InMemory { get; set; }
    /// <summary>
    /// Upper bound on messages for the conversation; the request reports its running MessageCount
    /// against it.
    /// </summary>
    public int MaxMessages { get; set; }
}
