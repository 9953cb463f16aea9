namespace NorvaVel.Reports.Core.Extensions;

/// <summary>
/// Error ids the hosted maintenance jobs log their failures with; numbered after the highest error
/// id the code writes (486), so no two sources share one.
/// </summary>
public enum LoggingErrorId
{
    SweeperService = 501,
    LogsSweeperService = 502,
    DatabaseMaintenanceService = 503,
    DatabaseIndexMaintenance = 504,
    InMemoryReportsMaintenanceService = 505,
    OktaUserSycnService = 506
}
