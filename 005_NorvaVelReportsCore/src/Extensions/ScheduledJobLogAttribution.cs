namespace NorvaVel.Reports.Core.Extensions;

/// <summary>
/// The application types a log filter matches. Scheduled jobs log under "Scheduler", and their
/// rows are shown with the "Background" ones. No type (null) means every type the program writes,
/// and rows written without one.
/// </summary>
public static class ScheduledJobLogAttribution
{
    private static readonly string[] AllApplicationTypes =
    {
        null, LogApplicationType.Scheduler, LogApplicationType.Executions, LogApplicationType.WebReports,
        LogApplicationType.Background, LogApplicationType.User, LogApplicationType.NotSet, LogApplicationType.API
    };

    public static List<string> ExpandScheduledJobApplicationTypes(string applicationType)
    {
        if (applicationType == null) return AllApplicationTypes.ToList();
        if (applicationType == LogApplicationType.Background) return new List<string> { applicationType, LogApplicationType.Scheduler };
        return new List<string> { applicationType };
    }
}
