/*
 * Registers the application's services with the dependency injection container in one extension
 * method that runs while services are being registered. It builds a per-request DevExpress
 * dashboard configurator. That configurator's storage comes from a child scope, and it checks
 * authentication each time dashboard data loads. Options come either from database-backed
 * configurators paired with change-token sources or from named configuration sections. The method
 * also adds domain services, validators, filters, typed HTTP clients, monitoring singletons, task
 * queues and hosted background services. Singletons such as the queues and the monitoring service
 * are shared by hosted services and request code, while most domain services live one per scope.
 */
using DevExpress.AspNetCore.Reporting;
using DevExpress.DashboardWeb;
using DevExpress.DataAccess.Web;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models.Options;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Services;
using NorvaVel.Reports.Web.Extensions;
using NorvaVel.Reports.Web.Extensions.Configuration;
using System;
using System.Data;
using System.Security.Cryptography;
using NorvaVel.Reports.Web.Models;
using NorvaVel.Reports.Web.Services;
using NorvaVel.Reports.Web.Extensions.Dashboards;
using NorvaVel.Reports.Web.Validators;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OAuth;
using Microsoft.AspNetCore.Antiforgery;
using NorvaVel.Reports.Web.Controllers.Base;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using NorvaVel.Reports.Web.HostedServices;
using NorvaVel.Reports.Web.HostedServices.QueueTypes;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

public static class DependencyInjectionExtensions
{

    /// <summary>
    /// Most registrations here use TryAdd, so a service type registered earlier keeps that
    /// registration. DatabaseType and OpenAI:BaseUrl are read from configuration once, when this
    /// method runs, not on later changes.
    /// </summary>
    public static void AddWRDependencyInjectionServices(this IServiceCollection services, IConfiguration configuration)
    {
        // These are process-wide static DevExpress deserialization settings that mark DataSet and
        // DataTable as allowed types. They take effect for every dashboard and report loaded after
        // this call.
        DevExpress.Utils.DeserializationSettings.RegisterTrustedClass(typeof(DataSet));
        DevExpress.Utils.DeserializationSettings.RegisterTrustedClass(typeof(DataTable));

        // The factory runs once per scope, so each request gets its own configurator and its own
        // event handlers.
        services.AddScoped(serviceProvider =>
        {
            var configurator = new DashboardConfigurator();
            
            // Using a scoped provider.
            var scope = serviceProvider.CreateScope();
            // The child scope is tied to the current response, so it is disposed when the response
            // finishes. If there is no HttpContext, the null-conditional chain skips this
            // registration.
            serviceProvider.GetService<IHttpContextAccessor>()?.HttpContext?.Response.RegisterForDispose(scope);

            // Registers a connection string provider to obtain data source connection strings. 
            configurator.SetConnectionStringsProvider(
                new WRDashboardConnectionStringsProvider(configuration, serviceProvider)
            );

            // The storage is resolved from the child scope rather than the outer provider, so its
            // lifetime follows the response-bound scope created above. It resolves to
            // WRDashboardStorage through the registration further down.
            var storage = scope.ServiceProvider.GetService<IEditableDashboardStorage>();
            configurator.SetDashboardStorage(storage);

            // Lets dashboard data sources run custom SQL queries through the configurator.
            configurator.AllowExecutingCustomSql = true;
            // The handler sets the same fixed timeout for every reload, whatever dashboard is
            // being reloaded.
            configurator.ConfigureDataReloadingTimeout += (s, e) =>
            {
                // Specifies the maximum duration (in seconds) to wait until the query data is completely loaded. 
                e.DataReloadingTimeout = TimeSpan.FromSeconds(60);
            };

            // DevExpress raises this event whenever it needs data for a dashboard data source.
            // Each call opens and disposes its own scope, so the services used here are released
            // as soon as the data has been fetched.
            configurator.DataLoading += (s, e) =>
            {
                using (var scope = serviceProvider.CreateScope())
                {
                    // Allow valid users to retrieve dashboard data.
                    var httpContextAccessor = scope.ServiceProvider.GetService<IHttpContextAccessor>();
                    // Unauthenticated callers get null data instead of an exception, so the
                    // dashboard loads with no rows.
                    if (httpContextAccessor.IsAuthenticated()) {
                        var dashboardService = scope.ServiceProvider.GetService<IDashboardService>();
                        // The data source is looked up by the dashboard id and data source name
                        // carried in the event arguments.
                        e.Data = dashboardService.GetDashboardDataSource(e.DashboardId, e.DataSourceName);
                    }
                    else
                    {
                        e.Data = null;
                    }
                }
            };
            return configurator;
        });

        // These configurators fill option classes from database-driven settings. The matching
        // change-token sources below let IOptionsMonitor rebuild the values when a change is
        // signalled.
        services.ConfigureOptions<BrandingOptionsConfiguration>();
        services.ConfigureOptions<ReportsOptionsConfiguration>();
        services.ConfigureOptions<DatabaseMaintenanceOptionsConfiguration>();
        services.ConfigureOptions<ApplicationMaintenanceOptionsConfiguration>();
        services.ConfigureOptions<APISettingsOptionsConfiguration>();
        services.ConfigureOptions<LoggingCleanUpOptionsConfiguration>();
        services.ConfigureOptions<IFRAMEConfiguration>();
        services.ConfigureOptions<CORSConfiguration>();
        // Registered as a singleton, so every consumer in the process shares one signal instance.
        services.TryAddSingleton<IConfigurationReloadSignal, ConfigurationReloadSignal>();

        // Change token sources for database-driven configuration.
        services.AddSingleton<IOptionsChangeTokenSource<BrandingOptions>, DatabaseConfigurationChangeTokenSource<BrandingOptions>>();
        services.AddSingleton<IOptionsChangeTokenSource<ReportsConfigurationOptions>, DatabaseConfigurationChangeTokenSource<ReportsConfigurationOptions>>();
        services.AddSingleton<IOptionsChangeTokenSource<DatabaseMaintenanceOptions>, DatabaseConfigurationChangeTokenSource<DatabaseMaintenanceOptions>>();
        services.AddSingleton<IOptionsChangeTokenSource<ApplicationMaintenanceOptions>, DatabaseConfigurationChangeTokenSource<ApplicationMaintenanceOptions>>();
        services.AddSingleton<IOptionsChangeTokenSource<APISettingsOptions>, DatabaseConfigurationChangeTokenSource<APISettingsOptions>>();
        services.AddSingleton<IOptionsChangeTokenSource<LoggingCleanUpOptions>, DatabaseConfigurationChangeTokenSource<LoggingCleanUpOptions>>();
        services.AddSingleton<IOptionsChangeTokenSource<IFRAMEConfigurationOptions>, DatabaseConfigurationChangeTokenSource<IFRAMEConfigurationOptions>>();
        services.AddSingleton<IOptionsChangeTokenSource<CORSConfigurationOptions>, DatabaseConfigurationChangeTokenSource<CORSConfigurationOptions>>();

        // These options are bound from configuration sections by name. A missing section leaves
        // the option object with its default values.
        services.Configure<OktaOptions>(configuration.GetSection("Okta"));
        services.Configure<CAIAOptions>(configuration.GetSection("CAIA"));
        services.Configure<OIDCOptions>(configuration.GetSection("OIDC"));
        services.Configure<AuthenticationOptions>(configuration.GetSection("Authentication"));
        services.Configure<RegistrationOptions>(configuration.GetSection("Registration"));
        services.Configure<LicensingServiceOptions>(configuration.GetSection("LicensingService"));
        services.Configure<ActiveDirectoryOptions>(configuration.GetSection("ActiveDirectory"));

        // The domain services below are scoped, so one instance is shared within a request and a
        // new one is created for the next request.
        services.TryAddScoped<IConfigurationService, ConfigurationService>();
        services.TryAddScoped<ISeedData, SeedData>();
        services.TryAddScoped<IDecryptOktaOptionsService, DecryptOktaOptionsService>();
        services.TryAddScoped<IAvailableReports, AvailableReportsService>();
        services.TryAddScoped<IManagementService, ManagementService>();
        services.TryAddScoped<IParametersService, ParametersService>();
        services.TryAddScoped<IView, ViewService>();
        services.TryAddScoped<IMDSService, MDSService>();
        services.TryAddScoped<IMDXService, MDXService>();
        services.TryAddScoped<IGroupService, GroupService>();
        services.TryAddScoped<ILogService<NorvaVel.Reports.Database.Entities.Log>, LogService>();
        services.TryAddScoped<IDashboardService, DashboardService>();
        services.TryAddScoped<IConnectionProfileService, ConnectionProfileService>();
        // The cache is a singleton, so its contents outlive individual requests even though the
        // scoped services around it are recreated each time.
        services.TryAddSingleton<CompletedReportDataSetCache>();
        services.TryAddScoped<IDataStoragesService, DataStoragesService>();
        services.TryAddScoped<IReportSchedulesService, ReportSchedulerService>();
        services.TryAddScoped<IExpressionService, ExpressionService>();
        services.TryAddScoped<IEditableDashboardStorage, WRDashboardStorage>();
        services.TryAddScoped<IReportService, ReportService>();
        services.TryAddScoped<IEmailSender, EmailSender>();
        services.TryAddSingleton<GraphEmailTokenProvider>();
        services.TryAddSingleton<IGraphEmailDelivery, GraphEmailDelivery>();
        services.TryAddScoped<IEmailProfileService, EmailProfileService>();
        services.TryAddSingleton<IRegistrationAuthorizationCache, RegistrationAuthorizationCache>();
        services.TryAddScoped<IRegistrationService, RegistrationService>();
        services.TryAddScoped<IRegistrationTenantsService, RegistrationTenantsService>();
        services.TryAddScoped<IKeyVaultService, KeyVaultService>();
        services.TryAddScoped<IBindFRService, BindFRService>();
        services.TryAddScoped<IVoVService, VoVService>();

        services.TryAddScoped<IEncryptionService, EncryptionService>();
        services.TryAddScoped<IAtRestEncryptionService, AtRestEncryptionService>();

        // The key cache is a singleton shared by the scoped encryption services.
        services.TryAddSingleton<AuthenticatedEncryptionKeyCache>();
        services.TryAddScoped<IEncryptionServiceCBC, EncryptionServiceCBC>();
        services.TryAddScoped<IPasswordService, PasswordService>();
        services.TryAddScoped<IStreamZipService, StreamZipService>();
        services.TryAddScoped<IWindowsAuthenticationService, WindowsAuthenticationService>();
        services.TryAddScoped<IConnectionProfileRoleService, ConnectionProfileRoleService>();

        services.TryAddSingleton<IWebReportsImportService, WebReportsImportService>();

        // A single prebuilt instance is registered, so its timestamp is the moment this method
        // runs, not when the service is first resolved.
        services.TryAddSingleton<IUserPresenceService>(new UserPresenceService(DateTimeOffset.UtcNow));

        // The comparison is exact and case-sensitive. For example, "MYSQL" selects the MySQL
        // implementation, while "mysql", any other value or a missing key falls through to the
        // default DatabaseMaintenance.
        if (configuration.GetSection("DatabaseType").Value == "MYSQL")
        {
            services.TryAddScoped<IDatabaseMaintenance, DatabaseMaintenanceMySQL>();
        }
        else if (configuration.GetSection("DatabaseType").Value == "ORACLE")
        {
            services.TryAddScoped<IDatabaseMaintenance, DatabaseMaintenanceOracle>();
        }
        else
        {
            services.TryAddScoped<IDatabaseMaintenance, DatabaseMaintenance>();
        }


        services.TryAddScoped<IShortUrlService, ShortUrlService>();
        services.TryAddScoped<IDefinedFieldService, DefinedFieldService>();
        services.TryAddScoped<IQueryService, QueryService>();
        services.TryAddScoped<IAPIKeysService, APIKeysService>();
        services.TryAddScoped<IViewerChatService, ViewerChatService>();
        // This sets a static property for the whole process. If OpenAI:BaseUrl is absent, the
        // property keeps whatever value it already had.
        OpenAiModelCatalog.BaseUrl = configuration["OpenAI:BaseUrl"] ?? OpenAiModelCatalog.BaseUrl;
        services.TryAddScoped<IStatisticsHistoryService, StatisticsHistoryService>();
        services.TryAddScoped<NorvaVel.Reports.Extensibility.IExtensionConnectionQueryService, ExtensionConnectionQueryService>();
        services.TryAddScoped<NorvaVel.Reports.Extensibility.IExtensionDatabaseService, ExtensionDatabaseService>();
        services.TryAddScoped<NorvaVel.Reports.Extensibility.IExtensionLogService, ExtensionLogService>();
        services.TryAddScoped<IExtensionSchemaManager, ExtensionSchemaManager>();
        services.TryAddSingleton<NorvaVel.Reports.Extensibility.IExtensionSettingsProvider, DatabaseExtensionSettingsProvider>();
        services.TryAddScoped<ExtensionSettingsService>();
        // This registration and the next one are separate service types. Resolving the interface
        // and resolving the concrete class in the same scope therefore yield two different
        // instances.
        services.TryAddScoped<NorvaVel.Reports.Extensibility.IExtensionPermissionService, ExtensionPermissionService>();
        services.TryAddScoped<ExtensionPermissionService>();
        services.TryAddScoped<ExtensionRoleAccessService>();
        // These are typed HttpClient registrations with their own timeouts: ten minutes for the
        // marketplace client and two minutes for the entitlement service.
        services.AddHttpClient<ExtensionMarketplaceClient>(client =>
        {
            client.Timeout = TimeSpan.FromMinutes(10);
        });
        services.AddHttpClient<ExtensionEntitlementService>(client =>
        {
            client.Timeout = TimeSpan.FromMinutes(2);
        });
        services.TryAddScoped<InstalledExtensionService>();
        services.TryAddScoped<ExtensionPackageInstaller>();
        services.TryAddSingleton<NorvaVel.Reports.Extensibility.IWebReportsOpenAiSettingsProvider, WebReportsOpenAiSettingsProvider>();
        services.TryAddScoped<ExtensionJobStateStore>();
        // The validators are registered as concrete types, so consumers must request the class
        // itself, not an interface.
        services.TryAddScoped<PasswordResetValidator>();
        services.TryAddScoped<UserUpdateValidator>();
        services.TryAddScoped<ReportItemValidator>();
        services.TryAddScoped<PasswordValidator>();
        services.TryAddScoped<ProfilePasswordValidator>();
        services.TryAddScoped<EmailPasswordResetValidator>();
        services.TryAddScoped<EmailProfileValidator>();
        services.TryAddScoped<RegistrationValidator>();
        services.TryAddScoped<InviteEmailValidator>();
        services.TryAddScoped<InviteEmailListValidator>();
        services.TryAddScoped<ActivationValidator>();
        services.TryAddScoped<ReportQueryValidator>();
        services.TryAddScoped<TenantValidator>();
        // AddScoped is used here instead of TryAdd, so these filters are added even if an earlier
        // registration exists.
        services.AddScoped<AllowedHostsActionFilter>();
        services.AddScoped<ApiKeyPermissionFilter>();
        services.AddScoped<ReportDesignerApiKeyTypeFilter>();

        // State recording
        services.AddSingleton<TimeProvider>(TimeProvider.System);
        // The sampler is a singleton so that samples accumulate in one instance for the lifetime
        // of the process.
        services.AddSingleton<ProcessTelemetrySampler>();

        services.AddSingleton<StatisticsInstanceIdentity>();
        services.AddSingleton<StatisticsPersistenceBuffer>();
        // This forwards the interface to the already registered concrete singleton, so both
        // resolve to the same buffer and share its state.
        services.AddSingleton<IStatisticsPersistenceBuffer>(serviceProvider =>
            serviceProvider.GetRequiredService<StatisticsPersistenceBuffer>());
        services.AddSingleton<QueueMonitoringService>();
        // QueueMonitoringService is exposed as its concrete type and under two interfaces. All
        // three resolve to one instance, so recorded executions and queue monitoring read the same
        // data.
        services.AddSingleton<IQueueMonitoringService>(serviceProvider =>
            serviceProvider.GetRequiredService<QueueMonitoringService>());
        services.AddSingleton<IReportExecutionMonitor>(serviceProvider =>
            serviceProvider.GetRequiredService<QueueMonitoringService>());

        // Singleton background task queues.
        services.AddSingleton<BackgroundTaskQueue>();
        // The queues are singletons, so a work item enqueued during a request is seen by the
        // hosted service that drains that queue.
        services.AddSingleton<SchedulerTaskQueue>();
        services.AddSingleton<QueueDownloadTaskQueue>();
        // The factory is a singleton, so it can be injected into both hosted services and
        // request-scoped code.
        services.AddSingleton<ITaskQueueFactory, TaskQueueFactory>();

        // Hosted services start in the order they are registered here. Reordering these lines
        // therefore changes which background workers are running first at startup.
        services.AddHostedService<RegistrationAuthorizationCacheHostedService>();
        // Database-driven configuration revision polling.
        services.AddHostedService<ConfigurationRevisionPollingService>();
        // Background job worker for installed extensions.
        services.AddHostedService<ExtensionJobHostedService>();
        // The encryption migration service is started after the extension job worker and before
        // the statistics persistence service.
        services.AddHostedService<EncryptionMigrationHostedService>();
        // Persisted queue statistics history.
        services.AddHostedService<StatisticsPersistenceHostedService>();
        // Background queue sweeper.
        services.AddHostedService<SweeperService>();
        // Background queued processor.
        services.AddHostedService<QueuedHostedService>();
        // Background queue performance sampling.
        services.AddHostedService<QueuePerformanceSamplingHostedService>();
        // Background scheduling task.
        services.AddHostedService<SchedulerHostedService>();
        // Background queued download task.
        services.AddHostedService<QueueDownloadHostedService>();
        // Background hosted service, which executes scheduled reports
        services.AddHostedService<ExecuteScheduledReportsService>();
    }
}
