namespace NorvaVel.Reports.API.Models;

/// <summary>
/// Error log texts of the API-key management API (APIWebReportController).
/// </summary>
public static class LoggingTemplates
{
    public const string ErrorAPIWEBREPORTCONTROLLER = "ErrorAPIWebReportController";
    public const string ERRORRETRIEVEDATASOURCE = "Error retrieving connections: ";
    public const string ERRORRETRIEVEROLES = "Error retrieving roles: ";
}
