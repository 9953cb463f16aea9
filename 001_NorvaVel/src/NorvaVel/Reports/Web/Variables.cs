namespace NorvaVel.Reports.Web;

/// <summary>
/// Log-source names of the management API (ServiceController).
/// </summary>
public static class Variables
{
    public const string SERVICE_CONTROLLER = "ServiceController";
}
