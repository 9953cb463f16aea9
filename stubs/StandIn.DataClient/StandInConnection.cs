// Stand-in base for the ADO.NET clients that no registry serves (InterSystems Caché and IRIS, Rocket U2).
// Open connects to the host and port named in the connection string and fails, as a client would, when
// nothing answers there. The vendors' wire protocols are not rebuilt: running a command says so.
using System.Data;
using System.Data.Common;
using System.Net.Sockets;

namespace StandIn.DataClient;

public abstract class StandInConnection : DbConnection
{
    private ConnectionState state = ConnectionState.Closed;
    private TcpClient client;

    protected abstract int DefaultPort { get; }

    public override string ConnectionString { get; set; } = "";
    public override string Database => Value("Namespace") ?? Value("Database") ?? "";
    public override string DataSource => Value("Server") ?? "";
    public override string ServerVersion => "";
    public override ConnectionState State => state;

    private string Value(string key)
    {
        var builder = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
        return builder.TryGetValue(key, out var value) ? Convert.ToString(value)?.Trim() : null;
    }

    public override void Open()
    {
        if (string.IsNullOrEmpty(DataSource))
            throw new InvalidOperationException("The connection string names no server.");
        var port = int.TryParse(Value("Port"), out var p) ? p : DefaultPort;
        var tcp = new TcpClient();
        try
        {
            if (!tcp.ConnectAsync(DataSource, port).Wait(TimeSpan.FromSeconds(15)))
                throw new TimeoutException($"No answer from {DataSource}:{port}.");
        }
        catch (Exception ex)
        {
            tcp.Dispose();
            var inner = ex is AggregateException a ? a.InnerException : ex;
            throw new InvalidOperationException($"Cannot connect to {DataSource}:{port}: {inner.Message}", inner);
        }
        client = tcp;
        state = ConnectionState.Open;
    }

    public override void Close()
    {
        client?.Dispose();
        client = null;
        state = ConnectionState.Closed;
    }

    public void ClearPool()
    {
    }

    public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();

    /// <summary>
    /// Throws in this stub, where a provider's connection starts a transaction on the server.
    /// </summary>
    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => throw new NotSupportedException();

    /// <summary>
    /// Gives no command in this stub, where an ADO.NET provider's connection hands back a command
    /// of its own, bound to the connection.
    /// </summary>
    protected override DbCommand CreateDbCommand() => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            Close();
        base.Dispose(disposing);
    }
}

public abstract class StandInCommand : DbCommand
{
    public override string CommandText { get; set; } = "";
    public override int CommandTimeout { get; set; }
    public override CommandType CommandType { get; set; } = CommandType.Text;
    public override bool DesignTimeVisible { get; set; }
    public override UpdateRowSource UpdatedRowSource { get; set; }
    protected override DbConnection DbConnection { get; set; }
    protected override DbParameterCollection DbParameterCollection => throw new NotSupportedException();
    protected override DbTransaction DbTransaction { get; set; }

    public override void Cancel()
    {
    }

    public override void Prepare()
    {
    }

    protected override DbParameter CreateDbParameter() => throw new NotSupportedException();

    private Exception NoProtocol() =>
        new NotSupportedException("This stand-in client does not speak the server's protocol; only Open and Close work.");

    public override int ExecuteNonQuery() => throw NoProtocol();

    public override object ExecuteScalar() => throw NoProtocol();

    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => throw NoProtocol();
}
