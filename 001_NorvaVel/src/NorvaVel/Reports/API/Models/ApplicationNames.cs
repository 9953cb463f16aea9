namespace NorvaVel.Reports.API.Models;

/// <summary>
/// Log sources and application types of the API-key management API (APIWebReportController).
/// </summary>
public static class ApplicationNames
{
    public const string WEBREPORTS = LogApplicationType.WebReports;
    public const string EXECUTIONS = LogApplicationType.Executions;
    public const string APIWEBREPORTCONTROLLER = "APIWebReportController";
    public const string MANAGEMENTCONTROLLER = "ManagementController";
    public const string PARAMETERSCONTROLLER = "ParametersController";
    public const string API_CONTROLLER = "API Controller";
}
