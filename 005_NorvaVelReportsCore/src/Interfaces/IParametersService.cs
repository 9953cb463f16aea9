/*
 * Declares report parameter lookup by report name, with the connection id defaulting to an empty
 * string. It also declares dynamic query handling that resolves a connection or lists parameter
 * values for an assignment.
 */
using System.Threading.Tasks;
using NorvaVel.Reports.Core.Models;

namespace NorvaVel.Reports.Core.Interfaces;

public interface IParametersService
{
    Task<IEnumerable<Parameter>> GetParameters(string reportName, string conID = "");
    Task<IEnumerable<Parameter>> GetParametersEnabled(string reportName, string conID = "");
    DynamicQueryConnectionResolution ResolveDynamicQueryConnection(string connectionId, string dynamicQuery);
    IEnumerable<ParameterValue> GetDynamicQueryParameters(string assignmentId, string dynamicQuery, bool redactQuery = false, string parameterName = null);
}
