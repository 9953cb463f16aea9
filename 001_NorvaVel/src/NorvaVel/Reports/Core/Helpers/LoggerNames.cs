namespace NorvaVel.Reports.Core.Helpers
{
    /// <summary>
    /// Log-source names written at the start of a log message.
    /// </summary>
    public static class LoggerNames
    {
        public const string ManagementController = "ManagementController";
    }
}
