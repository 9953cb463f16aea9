/*
 * Gathers the settings for one database connection, plus optional IRIS and MSSQL handles and
 * profile and schema lists.
 */
using System;
using System.Collections.Generic;
using InterSystems.Data.CacheClient;

namespace NorvaVel.Reports.Core.Models.Connections;

public class DatabaseConnection {
  public string Database { get; set; }
  public string Server { get; set; }
  public string UserName { get; set; }
  public string Password { get; set; }
  public bool Trusted { get; set; }
  public string ConnectionString { get; set; }
  public string Port { get; set; }
  public string DSN { get; set; }
  public bool SelectProduct { get; set; }
  public string SelectedProduct { get; set; }
  public string Type { get; set; }
  public bool PrefixSchema { get; set; }

  public List<string> Profiles { get; set; }
  public List<string> Schemas { get; set; }
  public bool TLSSSL { get; set; }

  public bool UseDataServiceConnector { get; set; }
  public string DataServiceConnector { get; set; }
  public string APIKey { get; set; }
  public IRIS IRISCon { get; set; }
  public MSSQL SQLCon { get; set; }

  /// <summary>
  /// Every string here starts as "" and both lists start empty, so readers can concatenate or
  /// enumerate without null checks. TLSSSL and UseDataServiceConnector stay false.
  /// DataServiceConnector, APIKey, IRISCon and SQLCon stay null.
  /// </summary>
  public DatabaseConnection() {
    PrefixSchema = false;

    Database = "";
    Server = "";
    UserName = "";
    Password = "";
    Trusted = false;
    ConnectionString = "";
    Port = "";
    DSN = "";
    SelectProduct = false;
    SelectedProduct = "";
    Type = "";
    Profiles = new();
    Schemas = new();
  }
}
