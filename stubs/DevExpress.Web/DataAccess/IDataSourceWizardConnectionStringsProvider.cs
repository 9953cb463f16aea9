// Stand-in for the DevExpress data source wizard contract (no registry serves it): what the project's dashboard connection strings provider implements.
using DevExpress.DataAccess.ConnectionParameters;

namespace DevExpress.DataAccess.Web;

public interface IDataSourceWizardConnectionStringsProvider
{
    Dictionary<string, string> GetConnectionDescriptions();

    DataConnectionParametersBase GetDataConnectionParameters(string name);
}
