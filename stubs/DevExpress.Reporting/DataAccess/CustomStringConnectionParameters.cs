// Stand-in for DevExpress DataAccess (no registry serves it): data connection parameters given as one whole connection string.
namespace DevExpress.DataAccess.ConnectionParameters;

public class CustomStringConnectionParameters : DataConnectionParametersBase
{
    public CustomStringConnectionParameters(string connectionString)
    {
        ConnectionString = connectionString;
    }

    public string ConnectionString { get; set; }
}
