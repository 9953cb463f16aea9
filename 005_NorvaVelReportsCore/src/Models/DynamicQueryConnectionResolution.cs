namespace NorvaVel.Reports.Core.Models;

/// <summary>
/// The connection profile a parameter's dynamic query runs on and the query without its
/// connection marker; UsedFallback says the report's own connection was taken instead.
/// </summary>
public class DynamicQueryConnectionResolution
{
    public string ConnectionId { get; set; }
    public string ConnectionProfileName { get; set; }
    public string Query { get; set; }
    public bool HasConnectionMarker { get; set; }
    public bool UsedFallback { get; set; }
}
