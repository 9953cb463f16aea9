/*
 * Pairs a profile id with its display name for picking a profile.
 */
namespace NorvaVel.Reports.Core.Models.Connections;

public class ConnectionProfileSelectionViewModel {
  public int ConnectionProfileId { get; set; }
  public string ProfileName { get; set; }
}
