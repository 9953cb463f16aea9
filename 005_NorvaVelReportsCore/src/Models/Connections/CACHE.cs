/*
 * Opens a connection to an InterSystems Caché server from settings stored through the properties,
 * then rebuilds the two command/adapter pairs that callers use to fill data. Set the properties
 * first, then call Open, then Close. Open builds the connection string from Server, Port,
 * Database, TLSSSL, UserName and Password, and it can rewrite Server and Port. Close reads
 * Connection, so calling it before any Open throws a NullReferenceException.
 */
using System.Data.Common;
using System.Data.SqlClient;
using InterSystems.Data.CacheClient;
using Microsoft.VisualBasic;

namespace NorvaVel.Reports.Core.Models.Connections;

public class CACHE {
  public CacheCommand  CmdFill;
  public CacheDataAdapter  DAFill;
  public CacheCommand  CmdFillSummary;
  public CacheDataAdapter  DAFillSummary;
  public CacheConnection Connection;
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
  
  /// <summary>
  /// Creates unbound command/adapter pairs so the public fields are not null before Open. Open
  /// replaces all four.
  /// </summary>
  public CACHE() {
    CmdFill           = new CacheCommand();
    DAFill            = new CacheDataAdapter();
    CmdFillSummary    = new CacheCommand();
    DAFillSummary     = new CacheDataAdapter();
  }
  
  public void Open() {
    Connection = new CacheConnection();
    
    // Splits a "host:port" value. For example, "db1:5000" gives Server "db1" and Port "5000".
    // Server no longer holds a colon afterwards, so a later Open keeps the split port. A value
    // such as "db1:" leaves one part after RemoveEmptyEntries, and server[1] then throws.
    if(Strings.InStr(m_Server, ":", CompareMethod.Binary) != 0) {
      var server = m_Server.Split(new[] {":"}, StringSplitOptions.RemoveEmptyEntries);
      m_Server = server[0];
      m_Port   = server[1];
    }
    else if(string.IsNullOrEmpty(m_Port)) {
      // The default port is used only when Server has no colon and no Port was set. An explicit
      // Port is kept.
      m_Port   = "1972";
    }
    
    // SSL is written via bool.ToString, giving "True" or "False". Pooling is off, so each Open
    // makes a new physical connection. The builder quotes the password and user name, so a quote,
    // ";" or "=" in them stays one value.
    DbConnectionStringBuilder credentials = new DbConnectionStringBuilder() { { "Password", m_Password }, { "User ID", m_UserName } };
    // Database is sent as the Namespace. Any value set through ConnectionString beforehand is
    // overwritten here.
    m_ConnectionString = @"Server=" + m_Server + "; Port=" + m_Port + @";Namespace=" + m_Database + "; SSL=" + m_TLSSSL.ToString() + "; " + credentials.ConnectionString + @";Pooling=False;";
    
    Connection.ConnectionString = m_ConnectionString;
    
    Connection.Open();

    // CmdFill is bound to the open connection with empty text, so callers supply CommandText. A
    // CommandTimeout of 0 means no time limit. CmdFillSummary gets no connection here.
    CmdFill = new CacheCommand("", Connection);
    CmdFill.CommandTimeout = 0;
    DAFill = new CacheDataAdapter(CmdFill);
    CmdFillSummary = new CacheCommand();
    CmdFillSummary.CommandTimeout = 0;
    DAFillSummary = new CacheDataAdapter(CmdFillSummary);   
  }
  
  /// <summary>
  /// ClearPool and Dispose run even when the connection is not Open.
  /// </summary>
  public void Close() {
    if(Connection.State == System.Data.ConnectionState.Open) {
      Connection.Close();
    }
    Connection.ClearPool();
    Connection.Dispose();
  }
  
  /// <summary>
  /// Open reads TLSSSL as the SSL value. PrefixSchema, DSN and Trusted are stored but not read in
  /// this class.
  /// </summary>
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
