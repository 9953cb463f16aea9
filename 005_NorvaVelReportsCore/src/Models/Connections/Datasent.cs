/*
 * Stores connection settings and, on Open, creates a WebClient that carries an HTTP Basic
 * Authorization header built from UserName and Password. The header is computed once in Open, so
 * credentials changed afterwards take effect only on the next Open. Close disposes the client and
 * needs a prior Open, because Connection is null until then. The other properties are only stored;
 * nothing in this class reads them.
 */
using System.Data.SqlClient;
using System.Net;
using System.Text;
using InterSystems.Data.CacheClient;
using Microsoft.VisualBasic;

namespace NorvaVel.Reports.Core.Models.Connections;

public class Datasent {
  public WebClient Connection;
  private string m_Database;
  private string m_Server;
  private string m_UserName;
  private string m_Password;
  private bool   m_Trusted;
  private string m_ConnectionString;
  private string m_Port;
  private string m_DSN;
  private bool   m_PrefixSchema;
  private bool   m_TLSSSL;
  private string m_DataServiceConnector;
  private bool   m_UseDataServiceConnector;
  
  public Datasent() { }
  
  /// <summary>
  /// Builds the header from "user:password" as ASCII bytes in Base64. For example, UserName "ann"
  /// and Password "pw" give "Basic YW5uOnB3". A null name or password turns into an empty part,
  /// such as ":pw". Non-ASCII characters are encoded as "?".
  /// </summary>
  public void Open() {
    Connection = new WebClient();

    Connection.Headers.Add(HttpRequestHeader.Authorization, "Basic " + 
      Convert.ToBase64String(Encoding.ASCII.GetBytes($"{m_UserName}:{m_Password}")));
  }
  
  /// <summary>
  /// Connection is assigned only in Open, so calling Close first throws a NullReferenceException.
  /// </summary>
  public void Close() {
    Connection.Dispose();
  }
  
  /// <summary>
  /// This and DataServiceConnector are kept for callers; Open and Close do not read them.
  /// </summary>
  public bool UseDataServiceConnector {
    get { return m_UseDataServiceConnector; }
    set { m_UseDataServiceConnector = value; }
  }

  public string DataServiceConnector {
    get { return m_DataServiceConnector; }
    set { m_DataServiceConnector = value; }
  }

  public bool TLSSSL {
    get { return m_TLSSSL; }
    set { m_TLSSSL = value; }
  }
  
  public bool PrefixSchema {
    get { return m_PrefixSchema; }
    set { m_PrefixSchema = value; }
  }
    
  public string DSN {
    get { return m_DSN; }
    set { m_DSN = value; }
  }
  public string Port {
    get { return m_Port; }
    set { m_Port = value; }
  }
  public string ConnectionString {
    get { return m_ConnectionString; }
    set { m_ConnectionString = value; }
  }
  public bool Trusted {
    get { return m_Trusted; }
    set { m_Trusted = value; }
  }
  public string Password {
    get { return m_Password; }
    set { m_Password = value; }
  }
  public string UserName {
    get { return m_UserName; }
    set { m_UserName = value; }
  }
  public string Server {
    get { return m_Server; }
    set { m_Server = value; }
  }
  public string Database {
    get { return m_Database; }
    set { m_Database = value; }
  }
}
