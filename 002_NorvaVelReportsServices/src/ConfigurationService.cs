/*
 * Stores application settings as section, name and value rows in the web reports database and
 * returns them as case-insensitive dictionaries. When a name appears more than once, reads take
 * the row with the highest Id, so the seeding methods can append a new row instead of editing a
 * blank one. Adding, updating and touching all call BumpConfigurationRevision before SaveChanges,
 * so a single revision row changes with each of these saves and clients can compare revisions. The
 * SetDefault methods seed missing sections and keys, and the reset methods delete sections inside
 * a transaction and then reseed them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Database;
using Microsoft.Extensions.Caching.Memory;
using NorvaVel.Reports.Services.Templates;

namespace NorvaVel.Reports.Services
{
    /// <summary>
    /// Provides configuration handling methods
    /// </summary>
    public class ConfigurationService : IConfigurationService
    {
        /// <summary>
        /// Section and name of the row that holds the revision token. It is an ordinary
        /// Configuration row, so GetConfiguration(RevisionSection) also returns it.
        /// </summary>
        internal const string RevisionSection = "RuntimeConfiguration";
        internal const string RevisionName = "Revision";
        private readonly WebReportsDatabaseContext dbContext;
        private readonly IMemoryCache cache;
        /// <summary>
        /// Can be null when no signal is injected. Every use goes through ?., so notification is
        /// simply skipped in that case.
        /// </summary>
        private readonly IConfigurationReloadSignal reloadSignal;

        /// <summary>
        /// Creates a new instance with the provided parameters
        /// </summary>
        /// <param name="dbContext">The web reports database context</param>
        public ConfigurationService(WebReportsDatabaseContext dbContext, IMemoryCache cache, IConfigurationReloadSignal? reloadSignal = null)
        {
            this.dbContext = dbContext;
            this.cache = cache;
            this.reloadSignal = reloadSignal!;
        }

        /// <summary>
        /// Gets the current configuration revision for client reconciliation.
        /// </summary>
        public string? GetConfigurationRevision()
        {
            // Reads the token written by BumpConfigurationRevision. If there are duplicate
            // revision rows, the one with the highest Id wins, which matches how GetConfiguration
            // resolves duplicates. The result is null when no revision row has been saved yet.
            return dbContext.Configurations
                .Where(c => c.Section == RevisionSection && c.Name == RevisionName)
                .OrderByDescending(c => c.Id)
                .Select(c => c.Value)
                .FirstOrDefault();
        }

        /// <summary>
        /// Advances the persisted configuration revision and notifies the local reload owner.
        /// </summary>
        public void TouchConfigurationRevision()
        {
            // The bump only stages a change, and SaveChanges persists it before the signal fires,
            // so a listener that re-reads sees the new token.
            BumpConfigurationRevision();
            dbContext.SaveChanges();
            reloadSignal?.NotifyChanged();
        }

        /// <summary>
        /// Gets a IDictionary containing the contents of the supplied
        /// configuration section. The name value pair is returned
        /// </summary>
        /// <param name="sectionName">The section name to retrieve configuration from</param>
        /// <returns>A <see cref="IDictionary{TKey,TValue}"/> instance containing the
        /// configuration items</returns>
        public IDictionary<string, string?>? GetConfiguration(string sectionName)
        {
            // Empty names are rejected as well as null, and both throw ArgumentNullException.
            if (string.IsNullOrEmpty(sectionName))
            {
                throw new ArgumentNullException("sectionName");
            }
            // Loads every row of the section into memory, so the grouping and ordering below run
            // in LINQ to Objects.
            var configEntries = dbContext.Configurations.AsQueryable().Where(c => c.Section == sectionName).ToList();
            // A missing section returns null rather than an empty dictionary, so callers must
            // handle the two cases separately.
            if (!configEntries.Any())
            {
                return null;
            }
            // Names are grouped case-insensitively, and each group keeps the value of its
            // highest-Id row. For example, rows Id 3 PrimaryFocusColor="" and Id 9
            // primaryfocuscolor="#353f48" collapse to one key with the value "#353f48". The
            // resulting dictionary also uses OrdinalIgnoreCase, so lookups ignore case.
            return configEntries.GroupBy(o => o.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.OrderByDescending(o => o.Id).First().Value, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Needs the EmailTemplateConfiguration section with an Invitation key, as seeded by
        /// SetDefaultEmailTemplateConfiguration. If the section is missing, the indexer runs on
        /// null and throws NullReferenceException. If only the key is missing, it throws
        /// KeyNotFoundException.
        /// </summary>
        public string? GetEmailTemplate()
        {
            return GetConfiguration("EmailTemplateConfiguration")!["Invitation"];
        }

        /// <summary>
        /// Same lookup for the password reset template: the section and key must already exist or
        /// the lookup throws.
        /// </summary>
        public string? GetPasswordResetEmailTemplate()
        {
            return GetConfiguration("PasswordEmailTemplateConfiguration")!["PasswordReset"];
        }

        /// <summary>
        /// Same lookup for the forgot-username template, with the same requirement that the section
        /// and key exist.
        /// </summary>
        public string? GetForgotUsernameEmailTemplate()
        {
            return GetConfiguration("ForgotUsernameEmailTemplateConfiguration")!["ForgotUsername"];
        }

        /// <summary>
        /// Always inserts new rows and never checks for existing names, so adding a name that is
        /// already present creates a duplicate. GetConfiguration then returns the newer row because
        /// it has the higher Id, and the seeding methods rely on this to replace blank values.
        /// </summary>
        public void AddConfiguration(string sectionName, IDictionary<string, string> configuration)
        {
            if (string.IsNullOrEmpty(sectionName))
            {
                throw new ArgumentNullException("sectionName");
            }

            // Creates one row per key and stores each value as given, including empty strings.
            foreach (var key in configuration.Keys)
            {
                var newConfigEntry = new Database.Entities.Configuration
                {
                    Name = key,
                    Section = sectionName,
                    Value = configuration[key]
                };
                dbContext.Configurations.Add(newConfigEntry);
            }

            // The revision change is saved in the same SaveChanges as the new rows. No reload
            // notification is sent here; the reset methods send one after their seeding finishes.
            BumpConfigurationRevision();
            dbContext.SaveChanges();
        }

        /// <summary>
        /// Null or empty names throw ArgumentNullException here, before delegating.
        /// UpdateConfigurations itself throws ArgumentException for blank section names.
        /// </summary>
        public void UpdateConfiguration(string sectionName, IDictionary<string, string?> configuration)
        {
            if (string.IsNullOrEmpty(sectionName))
            {
                throw new ArgumentNullException("sectionName");
            }

            UpdateConfigurations(new Dictionary<string, IDictionary<string, string?>>
            {
                { sectionName, configuration }
            });
        }

        /// <summary>
        /// Only rewrites rows that already exist: a key with no matching row in its section is
        /// ignored, and no row is inserted for it. All sections are staged first and then saved
        /// together with a single revision bump, after which the reload signal is raised once.
        /// </summary>
        public void UpdateConfigurations(IDictionary<string, IDictionary<string, string?>> configurations)
        {
            if (configurations == null)
            {
                throw new ArgumentNullException("configurations");
            }

            foreach (var section in configurations)
            {
                if (string.IsNullOrWhiteSpace(section.Key))
                {
                    throw new ArgumentException("Configuration section names cannot be empty.", "configurations");
                }

                // Loads the section's rows once, so every key in the section is matched against
                // the same tracked entities.
                var existingConfigEntries = dbContext.Configurations.Where(c => c.Section == section.Key).ToList();

                foreach (var key in section.Value.Keys)
                {
                    var configValue = section.Value[key];
                    // A null SchedulerDisabledHosts becomes an empty string, so it clears the
                    // stored value instead of being skipped by the next check.
                    if (string.Equals(key, "SchedulerDisabledHosts", StringComparison.OrdinalIgnoreCase) && configValue == null)
                    {
                        configValue = string.Empty;
                    }

                    // Null values are skipped, except for NotifyEmails and AllowedHosts, which are
                    // written as null. For example, {Logo: null} leaves Logo unchanged, while
                    // {AllowedHosts: null} sets the stored value to null. These two names are
                    // compared case-sensitively, unlike SchedulerDisabledHosts above.
                    if (key != "NotifyEmails" && key != "AllowedHosts" && configValue == null)
                    {
                        continue; // Skip null entries
                    }

                    // Names match case-insensitively and every duplicate row gets the new value,
                    // so whichever duplicate has the highest Id reads back the updated value.
                    var existingMatches = existingConfigEntries.Where(s => string.Equals(s.Name, key, StringComparison.OrdinalIgnoreCase)).ToList();
                    foreach (var existing in existingMatches)
                    {
                        // Only values that differ are assigned.
                        if (existing.Value != configValue)
                        {
                            existing.Value = configValue;
                        }
                    }
                }
            }

            // The revision is bumped even when nothing changed. A call with an empty or all-null
            // dictionary therefore still produces a new token and a reload signal.
            BumpConfigurationRevision();
            dbContext.SaveChanges();
            reloadSignal?.NotifyChanged();
        }

        /// <summary>
        /// Stages a new revision token without saving it; each caller follows this with
        /// SaveChanges.
        /// </summary>
        private void BumpConfigurationRevision()
        {
            // Queries the database rather than the change tracker, so a revision row that was
            // added but not yet saved is not found here.
            var existing = dbContext.Configurations
                .Where(c => c.Section == RevisionSection && c.Name == RevisionName)
                .ToList();
            // The "N" format gives 32 hexadecimal digits without hyphens. The value only needs to
            // differ from the previous token.
            var revision = Guid.NewGuid().ToString("N");
            // The first bump on a store with no revision row creates that row.
            if (existing.Count == 0)
            {
                dbContext.Configurations.Add(new Database.Entities.Configuration
                {
                    Section = RevisionSection,
                    Name = RevisionName,
                    Value = revision
                });
                return;
            }

            // If there are duplicate revision rows, they all receive the same token, so each reads
            // back the same value.
            foreach (var entry in existing)
            {
                entry.Value = revision;
            }
        }

        /// <summary>
        /// Returns true when at least one row carries the section name. It does not check which
        /// keys are present, which is why the SetDefault methods also inspect individual keys.
        /// </summary>
        public bool IsSectionDefined(string sectionName)
        {
            if (string.IsNullOrEmpty(sectionName))
            {
                throw new ArgumentNullException("sectionName");
            }
            return dbContext.Configurations.Any(c => c.Section == sectionName);
        }

        /// <summary>
        /// Resets the Branding configuration to default values
        /// </summary>
        public void ResetDefaultBrandingConfiguration()
        {
            // The delete and the reseed run in one transaction. If reseeding throws, disposing the
            // uncommitted transaction also rolls back the deletion.
            using (var transaction = dbContext.Database.BeginTransaction())
            {
                // Remove existing Branding configuration
                var existingBrandingConfig = dbContext.Configurations
                    .AsQueryable()
                    .Where(c => c.Section == "Branding")
                    .ToList();

                if (existingBrandingConfig.Any())
                {
                    dbContext.Configurations.RemoveRange(existingBrandingConfig);
                    // The deletion must be saved inside the transaction so that IsSectionDefined,
                    // which queries the database, reports Branding as absent and the full default
                    // set gets inserted.
                    dbContext.SaveChanges();
                }

                // Set default Branding configuration
                SetDefaultBrandingConfiguration();
                transaction.Commit();
                // The signal is raised only after commit, so listeners re-read committed values.
                reloadSignal?.NotifyChanged();
            }
        }

        /// <summary>
        /// Resets the Reports configuration to default values
        /// </summary>
        public void ResetDefaultReportConfiguration()
        {
            // Same delete-then-reseed flow, applied to the seven sections that
            // SetDefaultReportsConfiguration seeds.
            using (var transaction = dbContext.Database.BeginTransaction())
            {
                // Remove existing Reports configuration
                var existingReortConfig = dbContext.Configurations
                    .AsQueryable()
                    .Where(c =>
                        c.Section == "ReportsConfiguration" ||
                        c.Section == "DatabaseMaintenance" ||
                        c.Section == "ApplicationMaintenance" ||
                        c.Section == "LoggingCleanUp" ||
                        c.Section == "CORSConfiguration" ||
                        c.Section == "IFRAMEConfiguration" ||
                        c.Section == "APISettings")
                    .ToList();

                if (existingReortConfig.Any())
                {
                    dbContext.Configurations.RemoveRange(existingReortConfig);
                    // As in the Branding reset, the deletion must be saved so that each
                    // IsSectionDefined check during the reseed finds its section missing.
                    dbContext.SaveChanges();
                }

                // Set default Reports configuration
                SetDefaultReportsConfiguration();
                transaction.Commit();
                reloadSignal?.NotifyChanged();
            }
        }

        /// <summary>
        /// Sets the Branding configuration to default values
        /// </summary>
        /// <remarks>
        /// This method is used to set the default Branding configuration values in the database. It adds a Branding configuration with predefined values
        /// for primary color, secondary color, logo, header text, login image, and notification icon.
        /// </remarks>
        public void SetDefaultBrandingConfiguration()
        {
            // A missing section gets the full default set. An existing section only has
            // PrimaryFocusColor filled in when that key is absent or blank; its other keys are
            // left as they are.
            if (!IsSectionDefined("Branding"))
            {
                var BrandingConfiguration = new Dictionary<string, string>
                {
                    { "PrimaryColor", "#353f48" },
                    { "PrimaryFocusColor", "#cc741b" },
                    { "SecondaryColor", "#EF861D" },
                    { "Logo", "/assets/logo.png" },
                    { "HeaderText", "WebReports" },
                    { "LoginImage", "/assets/bglogin.webp" },
                    { "NotificationIcon", "/assets/notification.png" },
                    { "Favicon16", "/favicon-16x16.png" },
                    { "Favicon32", "/favicon-32x32.png" },
                    { "Favicon64", "/favicon-64x64.png" },
                    { "Favicon256", "/favicon-256x256.png" }
                };
                AddConfiguration("Branding", BrandingConfiguration);
                return;
            }

            var existingConfig = GetConfiguration("Branding") ?? new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            // A blank value counts as missing here, unlike the presence-only check for
            // SchedulerDisabledHosts in the reports defaults.
            if (!existingConfig.TryGetValue("PrimaryFocusColor", out var primaryFocusColor) || string.IsNullOrWhiteSpace(primaryFocusColor))
            {
                // The fallback order is SecondaryFocusColor, then PrimaryColor, then the built-in
                // default. For example, PrimaryFocusColor="", no SecondaryFocusColor and
                // PrimaryColor="#353f48" gives "#353f48".
                string inheritedFocusColor =
                    existingConfig.TryGetValue("SecondaryFocusColor", out var secondaryFocusColor) && !string.IsNullOrWhiteSpace(secondaryFocusColor) ? secondaryFocusColor :
                    existingConfig.TryGetValue("PrimaryColor", out var primaryColor) && !string.IsNullOrWhiteSpace(primaryColor) ? primaryColor :
                    "#cc741b";

                // A new row is appended even when a blank one already exists, and its higher Id
                // makes it the value GetConfiguration returns.
                AddConfiguration("Branding", new Dictionary<string, string>
                {
                    { "PrimaryFocusColor", inheritedFocusColor }
                });
            }
        }

        /// <summary>
        /// Sets the email template configuration to default values. This method is used to set the default email template configuration
        /// </summary>
        public void SetDefaultEmailTemplateConfiguration()
        {
            // Each template section is seeded on its own, so a missing section is created without
            // touching the others. A section that exists is left alone even if its template key is
            // missing.
            if (!IsSectionDefined("EmailTemplateConfiguration"))
            {
                var Configuration = new Dictionary<string, string>
                {
                    { "Invitation", EmailTemplates.Invitation() }
                };
                AddConfiguration("EmailTemplateConfiguration", Configuration);
            }
            if (!IsSectionDefined("PasswordEmailTemplateConfiguration"))
            {
                var Configuration = new Dictionary<string, string>
                {
                    { "PasswordReset", EmailTemplates.PasswordReset() }
                };
                AddConfiguration("PasswordEmailTemplateConfiguration", Configuration);
            }
            if (! IsSectionDefined("ForgotUsernameEmailTemplateConfiguration"))
            {
                var Configuration = new Dictionary<string, string>
                {
                    { "ForgotUsername", EmailTemplates.ForgotUsername() }
                };
                AddConfiguration("ForgotUsernameEmailTemplateConfiguration", Configuration);
            }
        }

        /// <summary>
        /// Sets the report configuration to default values. This method is used to set the default report configuration values in the database. 
        /// </summary>
        /// <remarks>It does not just set defaults, it also adds missing settings if the configuration already exists. This ensures that all required settings are
        /// present, even if an older version of the application created the configuration.</remarks>
        public void SetDefaultReportsConfiguration()
        {
            // A new section gets all defaults in one insert. An existing section is patched key by
            // key below, and each missing value is added by its own AddConfiguration call with its
            // own save and revision bump.
            if (!IsSectionDefined("ReportsConfiguration"))
            {
                var Configuration = new Dictionary<string, string>
                {
                    { "VisualizeReportCacheSlidingExpiration", "45" },
                    { "ReportsCleanupTimer", "1" },
                    { "Scripting", "Unrestricted" },
                    { "SchedulerBackgroundTaskQueueCapacity", "50" },
                    { "BackgroundTaskQueueCapacity", "500" },
                    { "SessionTimeOut", "60" },
                    { "EnableUserPresence", "false" },
                    { "InMemoryReportCleanup", "true" },
                    { "InMemoryReportRemoveAfterInactivity", "14" },
                    { "SchedulerParallelThreads", "1" },
                    { "SchedulerDisabledHosts", "" },
                    { "ReportsDefaultRetention", "3" },
                    { "RemoveSchedulerHistoryDays", "60" },
                    { "QueueDownloadReportsParallelThreads", "5" },
                    { "QueueDownloadReportsCapacity", "50" },
                    { "EnableStatistics", "true" },
                    { "QueueDashboardHistoryMinutes", "15" },
                    { "QueueDashboardPollingSeconds", "30" },
                    { "StatisticsRetentionDays", "7" }
                };
                AddConfiguration("ReportsConfiguration", Configuration);
            }
            else
            {
                // Add SchedulerParallelThreads if missing (for existing databases)
                var existingConfig = GetConfiguration("ReportsConfiguration") ?? new Dictionary<string, string?>();
                // existingConfig is read once, so the checks below see the state from before any
                // of these inserts. Each check looks at a different key, so earlier inserts do not
                // affect later checks.
                if (!existingConfig.TryGetValue("SchedulerParallelThreads", out var schedulerThreads) || string.IsNullOrEmpty(schedulerThreads))
                {
                    var schedulerConfig = new Dictionary<string, string> { { "SchedulerParallelThreads", "1" } };
                    AddConfiguration("ReportsConfiguration", schedulerConfig);
                }

                // Only absence counts here. An empty SchedulerDisabledHosts is the default value,
                // so a blank entry is kept.
                if (!existingConfig.TryGetValue("SchedulerDisabledHosts", out _))
                {
                    var hostConfig = new Dictionary<string, string> { { "SchedulerDisabledHosts", "" } };
                    AddConfiguration("ReportsConfiguration", hostConfig);
                }

                // Add QueueDownloadReports settings if missing (for existing databases)
                if (!existingConfig.TryGetValue("QueueDownloadReportsParallelThreads", out var downloadThreads) || string.IsNullOrEmpty(downloadThreads))
                {
                    var downloadThreadsConfig = new Dictionary<string, string> { { "QueueDownloadReportsParallelThreads", "5" } };
                    AddConfiguration("ReportsConfiguration", downloadThreadsConfig);
                }

                if (!existingConfig.TryGetValue("QueueDownloadReportsCapacity", out var downloadCapacity) || string.IsNullOrEmpty(downloadCapacity))
                {
                    var downloadCapacityConfig = new Dictionary<string, string> { { "QueueDownloadReportsCapacity", "50" } };
                    AddConfiguration("ReportsConfiguration", downloadCapacityConfig);
                }

                // Some of these checks treat whitespace as missing (IsNullOrWhiteSpace) and others
                // treat only empty strings as missing (IsNullOrEmpty). A value of " " is therefore
                // replaced for keys like QueueDashboardHistoryMinutes but kept for keys like
                // SchedulerParallelThreads.
                if (!existingConfig.TryGetValue("QueueDashboardHistoryMinutes", out var queueDashboardHistoryMinutes) || string.IsNullOrWhiteSpace(queueDashboardHistoryMinutes))
                {
                    var queueDashboardHistoryConfig = new Dictionary<string, string> { { "QueueDashboardHistoryMinutes", "15" } };
                    AddConfiguration("ReportsConfiguration", queueDashboardHistoryConfig);
                }

                if (!existingConfig.TryGetValue("EnableStatistics", out var enableStatistics) || string.IsNullOrWhiteSpace(enableStatistics))
                {
                    var queueDashboardEnableStatisticsConfig = new Dictionary<string, string> { { "EnableStatistics", "true" } };
                    AddConfiguration("ReportsConfiguration", queueDashboardEnableStatisticsConfig);
                }

                if (!existingConfig.TryGetValue("QueueDashboardPollingSeconds", out var queueDashboardPollingSeconds) || string.IsNullOrWhiteSpace(queueDashboardPollingSeconds))
                {
                    var queueDashboardPollingConfig = new Dictionary<string, string> { { "QueueDashboardPollingSeconds", "30" } };
                    AddConfiguration("ReportsConfiguration", queueDashboardPollingConfig);
                }

                if (!existingConfig.TryGetValue("StatisticsRetentionDays", out var statisticsRetentionDays) || string.IsNullOrWhiteSpace(statisticsRetentionDays))
                {
                    var statisticsRetentionConfig = new Dictionary<string, string> { { "StatisticsRetentionDays", "7" } };
                    AddConfiguration("ReportsConfiguration", statisticsRetentionConfig);
                }

                // Add EnableUserPresence if missing (for existing databases)
                if (!existingConfig.TryGetValue("EnableUserPresence", out var userPresence) || string.IsNullOrWhiteSpace(userPresence))
                {
                    var userPresenceConfig = new Dictionary<string, string> { { "EnableUserPresence", "false" } };
                    AddConfiguration("ReportsConfiguration", userPresenceConfig);
                }

                // Add ReportsDefaultRetention if missing
                if (!existingConfig.TryGetValue("ReportsDefaultRetention", out var retention) || string.IsNullOrEmpty(retention))
                {
                    var retentionConfig = new Dictionary<string, string> { { "ReportsDefaultRetention", "3" } };
                    AddConfiguration("ReportsConfiguration", retentionConfig);
                }

                // Add RemoveSchedulerHistoryDays if missing
                if (!existingConfig.TryGetValue("RemoveSchedulerHistoryDays", out var schedulerHistoryDays) || string.IsNullOrEmpty(schedulerHistoryDays))
                {
                    var schedulerHistoryConfig = new Dictionary<string, string> { { "RemoveSchedulerHistoryDays", "60" } };
                    AddConfiguration("ReportsConfiguration", schedulerHistoryConfig);
                }
            }

            // The remaining sections are created only when they are absent. Sections that already
            // exist get no patching of missing keys.
            if (!IsSectionDefined("DatabaseMaintenance"))
            {
                var DatabaseMaintenanceConfig = new Dictionary<string, string>
                {
                    { "NotificationThreshold", "8" },
                    { "Notification", "false" },
                    { "NotifyEmails", "" }
                };
                // NotifyEmails starts empty, and it is one of the two names that
                // UpdateConfigurations may set to null.
                AddConfiguration("DatabaseMaintenance", DatabaseMaintenanceConfig);
            }

            if (!IsSectionDefined("ApplicationMaintenance"))
            {
                var ApplicationMaintenanceConfig = new Dictionary<string, string>
                {
                    { "Notification", "false" },
                    { "NotifyEmails", "" }
                };
                AddConfiguration("ApplicationMaintenance", ApplicationMaintenanceConfig);
            }

            if (!IsSectionDefined("LoggingCleanUp"))
            {
                var LoggingCleanUpConfig = new Dictionary<string, string>
                {
                    { "Enabled", "true" },
                    { "RemoveAfterDays", "30" }
                };
                AddConfiguration("LoggingCleanUp", LoggingCleanUpConfig);
            }
            if (!IsSectionDefined("CORSConfiguration"))
            {
                // AllowedHosts, here and in IFRAMEConfiguration, is the other name that
                // UpdateConfigurations writes even when the value is null.
                var CORSConfiguration = new Dictionary<string, string>
                {
                    { "AllowedHosts", "" }
                };
                AddConfiguration("CORSConfiguration", CORSConfiguration);
            }

            if (!IsSectionDefined("IFRAMEConfiguration"))
            {
                var IFRAMEConfiguration = new Dictionary<string, string>
                {
                    { "AllowedHosts", "" }
                };
                AddConfiguration("IFRAMEConfiguration", IFRAMEConfiguration);
            }

            if (!IsSectionDefined("APISettings"))
            {
                // Defaults for a new section. The else branch below lists the same keys and
                // values, so older sections gain any that are missing.
                var APISettings = new Dictionary<string, string>
                {
                    { "AllowAPIKeysForVDM", "true" },
                    { "Beltalor_APIKey", "" },
                    { "Beltalor_model", "gpt-5.4" },
                    { "Beltalor_ChatModel", "gpt-5.4" },
                    { "Beltalor_AnalysisModel", "gpt-5.4" },
                    { "Beltalor_QueryModel", "gpt-5.4" },
                    { "Beltalor_temperature", "0.2" },
                    { "Beltalor_top_p", "1" },
                    { "Beltalor_max_tokens", "65536" },
                    { "Beltalor_presence_penalty", "0" },
                    { "Beltalor_frequency_penalty", "0" },
                    { "Beltalor_Content", "You are a helpful assistant." },
                    { "Beltalor_MaxMessages", "6" },
                    { "Beltalor_Streaming", "false" },
                    { "Beltalor_KnowledgeChunkSize", "4096" }
                };
                AddConfiguration("APISettings", APISettings);
            }
            else
            {
                // apiSettings comes from GetConfiguration, whose OrdinalIgnoreCase comparer makes
                // ContainsKey ignore case. It is read once, before any of the inserts below.
                var apiSettings = GetConfiguration("APISettings") ?? new Dictionary<string, string?>();
                void EnsureApiOption(string name, string value)
                {
                    // Only absence triggers an insert. A blank value, such as an empty
                    // Beltalor_APIKey, is kept as it is.
                    if (!apiSettings.ContainsKey(name))
                    {
                        AddConfiguration("APISettings", new Dictionary<string, string>
                        {
                            { name, value }
                        });
                    }
                }

                // Each missing option is inserted with its own save and revision bump.
                EnsureApiOption("AllowAPIKeysForVDM", "true");
                EnsureApiOption("Beltalor_APIKey", "");
                EnsureApiOption("Beltalor_model", "gpt-5.4");
                EnsureApiOption("Beltalor_ChatModel", "gpt-5.4");
                EnsureApiOption("Beltalor_AnalysisModel", "gpt-5.4");
                EnsureApiOption("Beltalor_QueryModel", "gpt-5.4");
                EnsureApiOption("Beltalor_temperature", "0.2");
                EnsureApiOption("Beltalor_top_p", "1");
                EnsureApiOption("Beltalor_max_tokens", "65536");
                EnsureApiOption("Beltalor_presence_penalty", "0");
                EnsureApiOption("Beltalor_frequency_penalty", "0");
                EnsureApiOption("Beltalor_Content", "You are a helpful assistant.");
                EnsureApiOption("Beltalor_MaxMessages", "6");
                EnsureApiOption("Beltalor_Streaming", "false");
                EnsureApiOption("Beltalor_KnowledgeChunkSize", "4096");
            }
        }

        /// <summary>
        /// Sets the default configuration for the reports and branding in the database
        /// </summary>
        /// <remarks>
        /// This method is used to set the default configuration values for the reports and branding in the database. It calls
        /// the SetDefaultBrandingConfiguration, SetDefaultReportsConfiguration and SetDefaultEmailTemplateConfiguration methods to set the
        /// configuration values for the Branding, Reports and email templates respectively. 
        /// </remarks>
        public void SetDefaultConfiguration()
        {
            // Each step adds only sections or keys that are absent or, for some keys, blank. A
            // repeated call after a successful one therefore inserts nothing and leaves the
            // revision unchanged.
            SetDefaultBrandingConfiguration();
            SetDefaultReportsConfiguration();
            SetDefaultEmailTemplateConfiguration();
        }
    }
}
