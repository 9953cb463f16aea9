namespace NorvaVel.Reports.Core.System
{
    /// <summary>
    /// Error ids of the log entries ParametersController writes; numbered after LoggingErrorId
    /// (501-506), so no two sources share one.
    /// </summary>
    public static class ErrorCodes
    {
        public enum EInLogger
        {
            AllActions = 601,
            ByParameterCheck,
            DownloadUserInitiated,
            DownloadUserRoleInitiated,
            DynamicQueryError,
            ParameterControllerError,
            ParameterSQLInjectionDetected,
            QueueRoleInitiated,
            QueueUserInitiated,
            QueuedReportExecuted,
            ReportExecutedInMemory,
            ReportExecutedInMemoryError,
            ReportSQLInjectionDetected,
            VariableFilterCheck
        }
    }
}
