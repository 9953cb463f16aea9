namespace NorvaVel.Reports.Web.Models;

/// <summary>
/// Request contract shared by Visualize and Dashboard Viewer AI.
/// </summary>
public class ViewerChatRequestViewModel
{
    public string? Id { get; set; }
    public string? StorageId { get; set; }
    public string? RoleId { get; set; }
    public string? Type { get; set; }
    public bool InMemory { get; set; }
    /// <summary>
    /// Distinguishes a Visualize report from a Dashboard item, since both share this contract.
    /// </summary>
    public string ViewerType { get; set; }
    /// <summary>
    /// Null when no conversation has been started yet.
    /// </summary>
    public string? ConversationId { get; set; }
    public int MessageCount { get; set; }
    public string Message { get; set; }

    /// <summary>
    /// Current DevExpress dashboard state retrieved from the dashboard viewer.
    /// </summary>
    public string? DashboardState { get; set; }
}
