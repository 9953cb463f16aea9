/*
 * Carries every editable setting of a connection profile, covering SQL Server style options, data
 * service connector settings, schema choices and access flags. Each member is a plain
 * auto-property with no logic.
 */
namespace NorvaVel.Reports.Core.Models.Connections;

public class ConnectionProfileViewModel {
  public int ConnectionProfileId { get; set; }
  public string ProfileName { get; set; }
  public string Server { get; set; }
  public string Database { get; set; }
  public string UserName { get; set; }
  public string Password { get; set; }
  public bool TrustedConnection { get; set; }
  public bool Encrypted { get; set; }
  public bool TrustServerCertificate { get; set; }
  public string ConnectionType { get; set; }
  public bool UseDataServiceConnector { get; set; }
  public string DataServiceConnector { get; set; }
  public string APIKey { get; set; }

  /// <summary>
  /// TLSL is the TLS flag for this model. The connection classes name the matching setting TLSSSL.
  /// </summary>
  public bool TLSSL { get; set; }
  public string DSN { get; set; }
  public string SelectProduct { get; set; }
  public bool QuickLogon { get; set; }
  public bool Schema { get; set; }
  public string ReportName { get; set; }
  public string ViewName { get; set; }
  public string Parameters { get; set; }
  public string DataServiceValues { get; set; }
  public string Organization { get; set; }
  public string ClientId { get; set; }
  public string SelectedSchemas { get; set; }
  public bool IsPrivate { get; set; }
  public bool IsInRole { get; set; }
}
