/*
 * Gives a short view of a profile: its name, type, whether it is private, and its target database,
 * DSN or data service connector.
 */
namespace NorvaVel.Reports.Core.Models.Connections;

public class ConnectionProfileSummaryViewModel {
  public int ConnectionProfileId { get; set; }
  public string ProfileName      { get; set; }
  public string ConnectionType   { get; set; }
  public bool   IsPrivate        { get; set; }

  public string Database           { get; set; }
  public string DSN                { get; set; }
  public string DataServiceConnector { get; set; }
}
