/*
 * Holds one user's private sign-in for a connection profile, linked through ConnectionProfileId.
 */
namespace NorvaVel.Reports.Core.Models.Connections;

public class ConnectionPrivateViewModel {
  public int    Id                 { get; set; }
  public int    ConnectionProfileId { get; set; }
  public string UserId             { get; set; }
  public string UserName           { get; set; }
  public string Password           { get; set; }
  public string ConnectionName     { get; set; }
  public string ConnectionType     { get; set; }
  
  /// <summary>
  /// Any Id above zero counts as a stored record. An Id of 0 or less means the record is not saved
  /// yet.
  /// </summary>
  public bool   Exists             { get { return (this.Id > 0); } }
}
