// Stand-in for the InterSystems.Data.IRISClient ADO.NET client, which no registry serves: Open connects to the server's
// host and port and fails when nothing answers there (see StandIn.DataClient).
using System.Data.Common;
using StandIn.DataClient;

namespace InterSystems.Data.IRISClient;

public class IRISConnection : StandInConnection
{
    protected override int DefaultPort => 1972;
}

public class IRISCommand : StandInCommand
{
    public IRISCommand()
    {
    }

    public IRISCommand(string commandText, IRISConnection connection)
    {
        CommandText = commandText;
        Connection = connection;
    }
}

public class IRISDataAdapter : DbDataAdapter
{
    public IRISDataAdapter()
    {
    }

    public IRISDataAdapter(IRISCommand selectCommand)
    {
        SelectCommand = selectCommand;
    }
}
