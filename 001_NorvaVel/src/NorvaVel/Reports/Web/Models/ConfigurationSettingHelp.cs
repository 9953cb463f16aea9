/*
 * Holds a fixed catalogue of help text for configuration settings, keyed by section and setting
 * name. The dictionary is built once, on first use of the class. Each entry comes from Help, which
 * passes its arguments unchanged to a SettingHelpViewModel, and is filed under the string Key
 * builds from the same section and setting. Get rebuilds that key from the caller's pair and looks
 * it up without regard to case. A pair with no entry is an error, not an empty result.
 */
namespace NorvaVel.Reports.Web.Models;

/// <summary>
/// The class has no mutable state: the dictionary is assigned once in a static initializer and only
/// read through Get. Adding help for a setting means adding one initializer entry with a matching
/// section and setting.
/// </summary>
public static class ConfigurationSettingHelp
{
    /// <summary>
    /// These link constants are passed as the learnMoreUrl argument of Help, and every entry in the
    /// table uses one of these four. They are private, so callers see them only through the stored
    /// view models.
    /// </summary>
    private const string ConfigurationArticle = "https://support.vendor.example/hc/en-us/articles/50439577638420-Understanding-WebReports-Configuration";
    private const string QueueArticle = "https://support.vendor.example/hc/en-us/articles/50440083135508-Understanding-Queue-and-Thread-Settings-in-WebReports";
    private const string ReportRetentionArticle = "https://support.vendor.example/hc/en-us/articles/35769117841940-Understanding-Report-Default-Retention";
    private const string SchedulerHistoryArticle = "https://support.vendor.example/hc/en-us/articles/35769336698900-Understanding-Remove-Scheduler-History-Days";

    /// <summary>
    /// Keys are the section, a dot, then the setting. For example, Key("LoggingCleanUp", "Enabled")
    /// gives "LoggingCleanUp.Enabled". Setting names such as Notification, NotifyEmails and
    /// AllowedHosts appear in several sections; the section prefix keeps their keys apart. The
    /// initializer uses indexer assignment, so a repeated key, including one that differs only in
    /// case, silently replaces the earlier entry instead of throwing. Defaults and valid ranges in
    /// the text are literal strings and are not read from any option value. Lookups use the key,
    /// not the title: QueueDashboardPollingSeconds is found by that name although its title reads
    /// as a sampling interval.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, SettingHelpViewModel> Entries =
        new Dictionary<string, SettingHelpViewModel>(StringComparer.OrdinalIgnoreCase)
        {
            [Key("ReportsConfiguration", "EnableUserPresence")] = Help(
                "ReportsConfiguration", "EnableUserPresence", "Track online users and last activity",
                "Records whether signed-in users are online and when they were last active.",
                "Enable this when administrators need the user-presence information shown in Management. Disabling it stops presence tracking and its related background updates.", null,
                ConfigurationArticle),

            [Key("ReportsConfiguration", "VisualizeReportCacheSlidingExpiration")] = Help(
                "ReportsConfiguration", "VisualizeReportCacheSlidingExpiration", "Visualize report cache sliding expiration",
                "Sets how many minutes an inactive Visualize report can remain in the application cache.",
                "The expiration window starts over whenever the cached report is accessed. A longer window can improve repeat-load performance but keeps report data in memory longer.",
                "Default: 45 minutes.", ConfigurationArticle),

            [Key("ReportsConfiguration", "ReportsCleanupTimer")] = Help(
                "ReportsConfiguration", "ReportsCleanupTimer", "Reports cleanup timer",
                "Sets how often WebReports checks report data storage for items that can be cleaned up.",
                "Shorter intervals discover expired report data sooner but run the cleanup task more frequently.",
                "Default: every 1 hour.", ConfigurationArticle),

            [Key("ReportsConfiguration", "Scripting")] = Help(
                "ReportsConfiguration", "Scripting", "Report scripting",
                "Controls whether report scripts are allowed to execute in WebReports.",
                "Unrestricted permits report scripts. Deny blocks scripting and may prevent reports that rely on scripts from working as designed.",
                "Use Deny when your security policy prohibits report scripting, and test existing reports before changing this option.", ConfigurationArticle, isWarning: true),

            [Key("ReportsConfiguration", "SessionTimeOut")] = Help(
                "ReportsConfiguration", "SessionTimeOut", "Session timeout",
                "Sets how many inactive minutes can pass before WebReports requires the user to authenticate again.",
                "Shorter sessions reduce the time an unattended session remains usable. Longer sessions reduce sign-ins but extend that exposure window.",
                "Default: 60 minutes.", ConfigurationArticle),

            [Key("ReportsConfiguration", "InMemoryReportCleanup")] = Help(
                "ReportsConfiguration", "InMemoryReportCleanup", "In-memory report cleanup",
                "Enables automatic removal of inactive reports from application memory.",
                "Keep this enabled to prevent inactive report instances from accumulating in memory. The inactivity period is controlled by the setting below.",
                "Default: enabled.", ConfigurationArticle),

            [Key("ReportsConfiguration", "InMemoryReportRemoveAfterInactivity")] = Help(
                "ReportsConfiguration", "InMemoryReportRemoveAfterInactivity", "Remove in-memory reports after inactivity",
                "Sets how many inactive days pass before an in-memory report is eligible for removal.",
                "This value is used only when in-memory report cleanup is enabled. Lower values release memory sooner; higher values retain inactive report instances longer.",
                "Default: 14 days.", ConfigurationArticle),

            [Key("ReportsConfiguration", "ReportsDefaultRetention")] = Help(
                "ReportsConfiguration", "ReportsDefaultRetention", "Report default retention",
                "Sets the default number of days completed reports remain available before automatic removal.",
                "WebReports calculates an expiration date for completed report output from this value. Shorter retention reduces storage growth; longer retention preserves more report history.",
                "Default: 3 days. Reducing this value may cause completed reports to be removed sooner than users expect.", ReportRetentionArticle, isWarning: true),

            [Key("ReportsConfiguration", "RemoveSchedulerHistoryDays")] = Help(
                "ReportsConfiguration", "RemoveSchedulerHistoryDays", "Remove scheduler history after",
                "Sets how many days successful, failed, and other scheduler execution records are retained.",
                "Shorter retention helps control database growth. Longer retention provides more history for auditing and troubleshooting.",
                "Default: 60 days. Reducing this value may remove older scheduler history sooner than expected.", SchedulerHistoryArticle, isWarning: true),

            [Key("ReportsConfiguration", "SchedulerDisabledHosts")] = Help(
                "ReportsConfiguration", "SchedulerDisabledHosts", "Disable scheduled reports on hosts",
                "Lists application hosts that must not execute scheduled reports.",
                "Separate machine names with semicolons. This is useful in multi-instance deployments where only selected hosts should run scheduler workloads.",
                "Leave empty to allow the scheduler on every eligible host. Verify host names before saving.", ConfigurationArticle, isWarning: true),

            [Key("ReportsConfiguration", "SchedulerParallelThreads")] = Help(
                "ReportsConfiguration", "SchedulerParallelThreads", "Scheduled reports parallel threads",
                "Sets the maximum number of scheduled reports that can execute at the same time.",
                "Additional scheduled reports wait until a thread becomes available. More threads increase concurrency but can also increase CPU, memory, database contention, and total processing time.",
                "Default: 1. Suggestion: start with 1–2 threads for small environments or 2–4 for medium environments. Test changes outside production hours.", QueueArticle, isWarning: true),

            [Key("ReportsConfiguration", "SchedulerBackgroundTaskQueueCapacity")] = Help(
                "ReportsConfiguration", "SchedulerBackgroundTaskQueueCapacity", "Scheduled reports capacity",
                "Sets the maximum number of scheduled report requests that can wait for execution.",
                "When this capacity is reached, additional scheduled requests may be delayed until queue space becomes available.",
                "Default: 50. Capacity controls waiting work; parallel threads control actively running work.", QueueArticle),

            [Key("ReportsConfiguration", "BackgroundTaskQueueCapacity")] = Help(
                "ReportsConfiguration", "BackgroundTaskQueueCapacity", "Server administration capacity",
                "Sets the maximum queued workload available for background server-administration operations.",
                "This limits how much administrative work WebReports can accept while protecting the application from an unbounded background queue.",
                "Default: 500.", QueueArticle),

            [Key("ReportsConfiguration", "QueueDownloadReportsParallelThreads")] = Help(
                "ReportsConfiguration", "QueueDownloadReportsParallelThreads", "Queue and download reports parallel threads",
                "Sets how many Queue and Download report requests can execute simultaneously.",
                "Additional requests wait for a thread. Increasing this value can improve concurrency when resources are available, but may increase server and database load.",
                "Default: 5. Suggestion: use 2–5 threads for small environments or 5–10 for medium environments.", QueueArticle, isWarning: true),

            [Key("ReportsConfiguration", "QueueDownloadReportsCapacity")] = Help(
                "ReportsConfiguration", "QueueDownloadReportsCapacity", "Queue and download reports capacity",
                "Sets how many Queue and Download report requests can wait for execution.",
                "Higher values allow more requests to be accepted during busy periods. Capacity does not increase how many reports run at once.",
                "Default: 50.", QueueArticle),

            [Key("ReportsConfiguration", "EnableStatistics")] = Help(
                "ReportsConfiguration", "EnableStatistics", "Statistics collection",
                "Controls whether WebReports records process memory, CPU, and report activity snapshots.",
                "Disable this only when operational statistics are not required. The sampling interval and retention settings apply when collection is enabled.",
                "Default: enabled.", ConfigurationArticle),

            [Key("ReportsConfiguration", "StatisticsRetentionDays")] = Help(
                "ReportsConfiguration", "StatisticsRetentionDays", "Statistics retention",
                "Sets how many days collected WebReports statistics remain available.",
                "Longer retention supports trend review but increases database storage. Valid values are 1 through 30 days.",
                "Default: 7 days.", ConfigurationArticle),

            [Key("ReportsConfiguration", "QueueDashboardPollingSeconds")] = Help(
                "ReportsConfiguration", "QueueDashboardPollingSeconds", "Statistics sampling interval",
                "Sets how often WebReports records process memory, CPU, and report activity snapshots.",
                "Shorter intervals provide more detail but increase database activity. The open Statistics page refreshes every 30 seconds independently of this setting.",
                "Default: 30 seconds. Valid values are 5 through 3,600 seconds.", ConfigurationArticle),

            [Key("APISettings", "Beltalor_AnalysisModel")] = Help(
                "APISettings", "Beltalor_AnalysisModel", "Beltalor analysis model",
                "Selects the AI model Beltalor uses for report analysis.",
                "The available list is supplied by WebReports. Model choice can affect analysis quality, response time, and API usage.", null, ConfigurationArticle),

            [Key("APISettings", "Beltalor_APIKey")] = Help(
                "APISettings", "Beltalor_APIKey", "Beltalor API key",
                "Provides the protected API credential used to connect Beltalor AI.",
                "The key is stored protected by WebReports. Leave the existing masked value unchanged unless you are replacing or removing the credential.",
                "Treat API keys as secrets and restrict access to this page.", ConfigurationArticle, isWarning: true),

            [Key("APISettings", "Beltalor_max_tokens")] = Help(
                "APISettings", "Beltalor_max_tokens", "Beltalor maximum tokens",
                "Limits the number of tokens Beltalor can generate for an analysis response.",
                "Higher limits permit longer answers and may increase response time and API usage. The selected model may enforce a lower maximum.", "Default: 65,536 tokens.", ConfigurationArticle),

            [Key("APISettings", "Beltalor_Streaming")] = Help(
                "APISettings", "Beltalor_Streaming", "Beltalor response streaming",
                "Controls whether Beltalor displays generated content as it arrives.",
                "Streaming improves perceived responsiveness for longer answers. Disable it when an integration requires a complete response before display.", "Default: disabled.", ConfigurationArticle),

            [Key("APISettings", "Beltalor_Content")] = Help(
                "APISettings", "Beltalor_Content", "Beltalor system prompt",
                "Defines the system-level instructions applied to Beltalor analysis requests.",
                "Changes affect Beltalor behavior across the application. Keep instructions concise, avoid sensitive information, and test prompt changes before production use.",
                "Default: “You are a helpful assistant.”", ConfigurationArticle, isWarning: true),

            [Key("DatabaseMaintenance", "Notification")] = Help(
                "DatabaseMaintenance", "Notification", "Database size notification",
                "Enables email alerts when the WebReports database reaches the configured size threshold.",
                "Alerts are sent to the addresses listed below when database maintenance detects that the threshold has been reached.", "Default: disabled.", ConfigurationArticle),

            [Key("DatabaseMaintenance", "NotificationThreshold")] = Help(
                "DatabaseMaintenance", "NotificationThreshold", "Database notification threshold",
                "Sets the database size, in gigabytes, that triggers a maintenance notification.",
                "Choose a value that leaves enough time to investigate database growth before storage becomes constrained.", "Default: 8 GB.", ConfigurationArticle),

            [Key("DatabaseMaintenance", "NotifyEmails")] = Help(
                "DatabaseMaintenance", "NotifyEmails", "Database notification recipients",
                "Lists the email addresses that receive database-size alerts.",
                "Separate multiple addresses with semicolons. Email delivery also requires a working email profile.", null, ConfigurationArticle),

            [Key("ApplicationMaintenance", "Notification")] = Help(
                "ApplicationMaintenance", "Notification", "Application start notification",
                "Enables the notification sent the next time the application starts normally.",
                "Saving this setting does not restart WebReports. The notification is evaluated on the next normal application startup.", "Default: disabled.", ConfigurationArticle),

            [Key("ApplicationMaintenance", "NotifyEmails")] = Help(
                "ApplicationMaintenance", "NotifyEmails", "Application notification recipients",
                "Lists the email addresses that receive application-start notifications.",
                "Separate multiple addresses with semicolons. Email delivery also requires a working email profile.", null, ConfigurationArticle),

            [Key("LoggingCleanUp", "Enabled")] = Help(
                "LoggingCleanUp", "Enabled", "Automatic log cleanup",
                "Enables automatic removal of WebReports log records after the configured retention period.",
                "Keep this enabled to control long-term log growth. Disable it only when another process manages log retention.", "Default: enabled.", ConfigurationArticle),

            [Key("LoggingCleanUp", "RemoveAfterDays")] = Help(
                "LoggingCleanUp", "RemoveAfterDays", "Remove logs after",
                "Sets how many days WebReports logs are retained before automatic removal.",
                "Shorter retention reduces storage use; longer retention provides more history for troubleshooting and audits.",
                "Default: 30 days. Reducing the value may remove older logs sooner than expected.", ConfigurationArticle, isWarning: true),

            [Key("CORSConfiguration", "AllowedHosts")] = Help(
                "CORSConfiguration", "AllowedHosts", "CORS allowed hosts",
                "Lists external origins allowed to make cross-origin requests to WebReports.",
                "Separate entries with semicolons and include only trusted origins that require access. An overly broad list can expose WebReports data to unintended websites.",
                "Leave empty when cross-origin access is not required.", ConfigurationArticle, isWarning: true),

            [Key("IFRAMEConfiguration", "AllowedHosts")] = Help(
                "IFRAMEConfiguration", "AllowedHosts", "IFRAME allowed hosts",
                "Lists the hosts permitted to embed WebReports inside an iframe.",
                "Separate entries with semicolons and include only trusted sites. The iframe feature is disabled when this list is empty.",
                "Allowing an untrusted host can expose users to clickjacking or misleading embedded experiences.", ConfigurationArticle, isWarning: true),
        };

    /// <summary>
    /// The comparer applies to the whole combined string, so Get("reportsconfiguration",
    /// "SESSIONTIMEOUT") still finds the SessionTimeOut entry.
    /// </summary>
    public static SettingHelpViewModel Get(string section, string setting)
    {
        // TryGetValue is used instead of the indexer so that the exception thrown for a missing
        // pair can name the section and setting.
        if (Entries.TryGetValue(Key(section, setting), out SettingHelpViewModel help)) return help;
        // A missing pair throws rather than returning null, so a caller asking about a setting
        // with no entry fails on its first request. Add the entry above when help for a new
        // setting is needed.
        throw new KeyNotFoundException($"No configuration help is defined for {section}.{setting}.");
    }

    /// <summary>
    /// The parameters follow the view model's constructor order: section, setting, title, summary,
    /// details, guidance, link and warning flag. In the table, the text after details is guidance,
    /// often a default value, and null means there is none. isWarning is set by name in each call
    /// that turns it on and is otherwise false. Every entry passes a link, so learnMoreUrl never
    /// keeps its null default.
    /// </summary>
    private static SettingHelpViewModel Help(string section, string setting, string title, string summary, string details,
        string? guidance = null, string? learnMoreUrl = null, bool isWarning = false) =>
        new(section, setting, title, summary, details, guidance, learnMoreUrl, isWarning);

    /// <summary>
    /// The parts are joined with a dot, with no trimming or escaping, so whitespace matters:
    /// "Scripting " matches no entry. A null part becomes an empty string in the interpolation. For
    /// example, Key(null, "Enabled") gives ".Enabled", which matches nothing, so Get throws.
    /// </summary>
    private static string Key(string section, string setting) => $"{section}.{setting}";
}
