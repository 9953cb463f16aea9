/*
 * Report, scheduler, queue and statistics settings, with static helpers that clamp three of them
 * into fixed ranges. Only the statistics and queue dashboard properties carry defaults; every
 * other number binds to 0 when missing. Nothing in this class calls the Normalize methods, so
 * callers pass a raw value in and use the one returned.
 */
using System;

namespace NorvaVel.Reports.Core.Models.Options
{
    public class ReportsConfigurationOptions
    {
        public const string SECTION_NAME = "ReportsConfiguration";

        public const int DefaultQueueDashboardHistoryMinutes = 15;
        /// <summary>
        /// 24 * 60 is one day in minutes, 1440.
        /// </summary>
        public const int MaximumQueueDashboardHistoryMinutes = 24 * 60;
        public const int DefaultQueueDashboardPollingSeconds = 30;
        public const int MinimumQueueDashboardPollingSeconds = 5;
        public const int MaximumQueueDashboardPollingSeconds = 3600;
        public const int DefaultStatisticsRetentionDays = 7;
        public const int MinimumStatisticsRetentionDays = 1;
        public const int MaximumStatisticsRetentionDays = 30;

        public int VisualizeReportCacheSlidingExpiration { get; set; }
        public int ReportsCleanupTimer { get; set; }
        public int SchedulerBackgroundTaskQueueCapacity { get; set; }
        public int ReportsDefaultRetention { get; set; }
        public int SchedulerParallelThreads { get; set; }
        public string SchedulerDisabledHosts { get; set; }
        public int RemoveSchedulerHistoryDays { get; set; }
        public int BackgroundTaskQueueCapacity { get; set; }
        public string Scripting { get; set; }
        public int SessionTimeOut { get; set; }
        public bool EnableUserPresence { get; set; }
        /// <summary>
        /// Defaults to true, so omitting the key keeps statistics on; only an explicit false turns
        /// them off.
        /// </summary>
        public bool EnableStatistics { get; set; } = true;
        /// <summary>
        /// Stored as configured: a 0 or out-of-range value is kept until passed through the
        /// matching Normalize method.
        /// </summary>
        public int QueueDashboardHistoryMinutes { get; set; } = DefaultQueueDashboardHistoryMinutes;
        public int QueueDashboardPollingSeconds { get; set; } = DefaultQueueDashboardPollingSeconds;
        public int StatisticsRetentionDays { get; set; } = DefaultStatisticsRetentionDays;

        /// <summary>
        /// Zero or negative falls back to 15; larger values are capped at 1440, so 2000 becomes
        /// 1440 and 30 stays 30, with no minimum above 1.
        /// </summary>
        public static int NormalizeQueueDashboardHistoryMinutes(int value)
        {
            if (value <= 0)
            {
                return DefaultQueueDashboardHistoryMinutes;
            }

            return Math.Min(value, MaximumQueueDashboardHistoryMinutes);
        }

        /// <summary>
        /// Zero or negative gives 30; otherwise the value is clamped to 5 through 3600, so 2
        /// becomes 5 and 5000 becomes 3600.
        /// </summary>
        public static int NormalizeQueueDashboardPollingSeconds(int value)
        {
            if (value <= 0)
            {
                return DefaultQueueDashboardPollingSeconds;
            }

            return Math.Min(Math.Max(value, MinimumQueueDashboardPollingSeconds), MaximumQueueDashboardPollingSeconds);
        }

        /// <summary>
        /// Zero or negative gives 7; otherwise the value is clamped to 1 through 30, so 45 becomes
        /// 30 and 10 stays 10.
        /// </summary>
        public static int NormalizeStatisticsRetentionDays(int value)
        {
            if (value <= 0)
            {
                return DefaultStatisticsRetentionDays;
            }

            return Math.Min(Math.Max(value, MinimumStatisticsRetentionDays), MaximumStatisticsRetentionDays);
        }
        public bool InMemoryReportCleanup { get; set; }
        public int InMemoryReportRemoveAfterInactivity { get; set; }
        public int QueueDownloadReportsCapacity { get; set; }
        public int QueueDownloadReportsParallelThreads { get; set; }

    }
}
