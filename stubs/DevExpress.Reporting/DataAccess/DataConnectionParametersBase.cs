// Stand-in for DevExpress DataAccess (no registry serves it): the base type of a data connection's parameters.
namespace DevExpress.DataAccess.ConnectionParameters;

public abstract class DataConnectionParametersBase
{
}
