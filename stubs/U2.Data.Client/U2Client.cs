// Stand-in for the U2.Data.Client ADO.NET client, which no registry serves: Open connects to the server's
// host and port and fails when nothing answers there (see StandIn.DataClient).
using System.Data.Common;
using StandIn.DataClient;

namespace U2.Data.Client;

public class U2Connection : StandInConnection
{
    protected override int DefaultPort => 31438;
}

/// <summary>
/// Any execute throws in this stub, unlike the U2 client's command, which runs against the server.
/// </summary>
public class U2Command : StandInCommand
{
    public U2Command()
    {
    }

    public U2Command(string commandText, U2Connection connection)
    {
        CommandText = commandText;
        Connection = connection;
    }
}

public class U2DataAdapter : DbDataAdapter
{
    public U2DataAdapter()
    {
    }

    public U2DataAdapter(U2Command selectCommand)
    {
        SelectCommand = selectCommand;
    }
}

public class U2ConnectionStringBuilder : DbConnectionStringBuilder
{
    public string UserID { get => Get("User ID"); set => this["User ID"] = value; }
    public string Password { get => Get("Password"); set => this["Password"] = value; }
    public string Server { get => Get("Server"); set => this["Server"] = value; }
    public string Database { get => Get("Database"); set => this["Database"] = value; }
    public string ServerType { get => Get("ServerType"); set => this["ServerType"] = value; }
    public bool Pooling { get => Get("Pooling") == bool.TrueString; set => this["Pooling"] = value.ToString(); }

    private string Get(string key) => TryGetValue(key, out var value) ? Convert.ToString(value) : null;
}
