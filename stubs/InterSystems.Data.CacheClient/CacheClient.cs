// Stand-in for the InterSystems.Data.CacheClient ADO.NET client, which no registry serves: Open connects to the server's
// host and port and fails when nothing answers there (see StandIn.DataClient).
using System.Data.Common;
using StandIn.DataClient;

namespace InterSystems.Data.CacheClient;

public class CacheConnection : StandInConnection
{
    protected override int DefaultPort => 1972;
}

public class CacheCommand : StandInCommand
{
    public CacheCommand()
    {
    }

    public CacheCommand(string commandText, CacheConnection connection)
    {
        CommandText = commandText;
        Connection = connection;
    }
}

public class CacheDataAdapter : DbDataAdapter
{
    public CacheDataAdapter()
    {
    }

    public CacheDataAdapter(CacheCommand selectCommand)
    {
        SelectCommand = selectCommand;
    }
}
