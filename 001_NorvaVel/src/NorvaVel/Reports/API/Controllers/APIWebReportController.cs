/*
 * Exposes an HTTP API, behind host and API-key filters and a role requirement, through which
 * external callers queue report runs, list finished reports, publish report definitions, and
 * manage defined fields, roles, users and report assignments. Every action also carries its own
 * API-key permission attribute, and most work synchronously by blocking on asynchronous services
 * with GetAwaiter().GetResult(). Report runs are not executed in the request: QueueReport builds
 * parameters and metadata, then hands a closure to a task queue fetched from the request services.
 * InviteUsers similarly pushes email sending onto the background queue obtained in the
 * constructor. Most actions report their outcome as a plain string such as Success, Completed with
 * Errors or a message, and log with the caller's name identifier claim.
 */
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.LocalModels;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.API;
using NorvaVel.Reports.Core.Models.DataService;
using Parameter = NorvaVel.Reports.Core.Models.Parameter;
using NorvaVel.Reports.Core.Models.DefineFields;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Database.Entities;
using NorvaVel.Reports.Web.Controllers.Base;
using NorvaVel.Reports.Web.Extensions;
using NorvaVel.Reports.Web.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Security.Claims;
using System.Text;

namespace NorvaVel.Reports.API.Controllers
{
    /// <summary>
    /// Before any action runs, requests pass two filters resolved from the service container and an
    /// authorization check for the API key role. The route template turns each action into
    /// extapi/APIWebReport/ followed by the action's own route name.
    /// </summary>
    [ServiceFilter(typeof(AllowedHostsActionFilter))]
    [ServiceFilter(typeof(ApiKeyPermissionFilter))]
    [Route("extapi/[controller]")]
    [ApiController]
    [Authorize(Roles = Services.WebReportsKeys.Roles.API_KEY)]
    public class APIWebReportController : ControllerBase
    {
        #region constructor
        private readonly WebReportsDatabaseContext dbContext;
        private readonly ILogger<APIWebReportController> logger;
        private readonly IQueryService queryService;
        private readonly IConfiguration config;
        private readonly IEncryptionService encryptionService;
        private readonly IView viewService;
        private readonly IDataStoragesService dataStoragesService;
        private readonly IConnectionProfileService connectionProfileService;
        private readonly UserManager<IdentityUser> userManager;
        private readonly RoleManager<IdentityRole> roleManager;
        private readonly IAvailableReports availableReports;
        private readonly IDefinedFieldService definedFieldService;
        private readonly IManagementService managementService;
        private readonly ISeedData seedData;
        private readonly IRegistrationTenantsService registrationTenantsService;
        /// <summary>
        /// Background queue obtained once from the factory in the constructor and used by
        /// InviteUsers for invitation emails; QueueReport asks the request's factory for a
        /// different queue type instead.
        /// </summary>
        private readonly IBackgroundTaskQueue backgroundTaskQueue;
        private readonly IWindowsAuthenticationService windowsAuthenticationService;
        /// <summary>
        /// Shared memory cache; DeleteReports evicts a report's cached parameter list from it when
        /// that report is removed.
        /// </summary>
        private readonly IMemoryCache cache;
        private readonly ILogService<Log> logService;
        /// <summary>
        /// Protector created with the vault service's KeyControllers purpose string; EncodedOutput
        /// uses it so that storage and role ids can only be unprotected by a protector built with
        /// that same purpose.
        /// </summary>
        private readonly IDataProtector dataProtector;
        private readonly IKeyVaultService vaultService;

        /// <summary>
        /// Stores the injected services; the task queue and the data protector are derived here
        /// rather than injected, so the factory and the provider themselves are not kept.
        /// </summary>
        public APIWebReportController(IManagementService managementService, WebReportsDatabaseContext dbContext, IAvailableReports availableReports, ILogger<APIWebReportController> logger, IQueryService queryService, IConfiguration config, IEncryptionService encryptionService, IRegistrationTenantsService registrationTenantsService, ITaskQueueFactory taskQueueFactory, IKeyVaultService vaultService, IWindowsAuthenticationService windowsAuthenticationService, IDataStoragesService dataStoragesService, IConnectionProfileService connectionProfileService, UserManager<IdentityUser> userManager, RoleManager<IdentityRole> roleManager, IView viewService, IDefinedFieldService definedFieldService, IDataProtectionProvider provider, ISeedData seedData, IMemoryCache cache, ILogService<Log> logService)
        {
            this.dbContext = dbContext;
            this.availableReports = availableReports;
            this.logger = logger;
            this.queryService = queryService;
            this.config = config;
            this.encryptionService = encryptionService;
            this.viewService = viewService;
            this.dataStoragesService = dataStoragesService;
            this.connectionProfileService = connectionProfileService;
            this.userManager = userManager;
            this.managementService = managementService;
            this.definedFieldService = definedFieldService;
            this.roleManager = roleManager;
            this.seedData = seedData;
            this.registrationTenantsService = registrationTenantsService;
            // Only the background queue type is held for the controller's lifetime; QueueReport
            // resolves the download queue type separately on each request.
            this.backgroundTaskQueue = taskQueueFactory.GetTaskQueue(Services.WebReportsKeys.TaskQueueTypes.BackgroundTaskQueue);
            this.windowsAuthenticationService = windowsAuthenticationService;
            this.cache = cache;
            this.logService = logService;
            this.vaultService = vaultService;
            // The purpose string is read from this.vaultService, so the vault service must already
            // be assigned, which the preceding line ensures.
            this.dataProtector = provider.CreateProtector(this.vaultService.KeyControllers);
        }
        #endregion

        #region Log Information
        [Route("GetLogs")]
        [RequireApiKeyPermission(ApiKeyPermission.LogsRead)]
        public object GetLogs(LogParameter logParameter)
        {
            // Log details for the start and end dates of the parameter are read with null as the
            // first argument, blocking until the service returns.
            var data = this.logService.GetLogsDetailsAsync(null, logParameter.startDate, logParameter.endDate).GetAwaiter().GetResult();
            // The retrieval is logged only after the data has been fetched, so a failing read
            // throws before anything is logged.
            logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {SystemMessages.RETRIVINGLOGS}", Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
            // The service result is returned as an untyped object and serialized as it is.
            return data;
        }
        #endregion

        #region Report Queueing Methods
        /// <summary>
        /// Accept a report to be queued.
        /// </summary>
        /// <param name="serviceScopeFactory"></param>
        /// <param name="aPIQueue">A valid parameter for the reports information required.</param>
        /// <returns>Returns a string 'Success' or a failure message</returns>
        [Route("QueueReport")]
        [RequireApiKeyPermission(ApiKeyPermission.ReportsQueue)]
        public string QueueReport([FromServices] IServiceScopeFactory serviceScopeFactory, [FromBody] APIQueue aPIQueue)
        {
            //get asp user and check report is assigned.

            IdentityUser? userID = this.userManager.FindByNameAsync(aPIQueue.User).GetAwaiter().GetResult();
            // A user name with no identity account ends the request here with a fixed text rather
            // than an HTTP error status; nothing is queued.
            if (userID == null)
            {
                logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {Messages.Error.InvalidUser}", Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                return "Invalid User Provided";
            }
            // Check the report assignment is assigned to the user.
            string userIdString = userID!.Id.ToString();
            // The assignment is looked up by the user's identity id together with the requested
            // report, connection and type; a null result means this combination is not assigned to
            // that user and the call is refused.
            var assignment = this.availableReports.FindReportAssignmentsAsync(userIdString, aPIQueue.Report, aPIQueue.Connection, aPIQueue.Type).GetAwaiter().GetResult();
            if (assignment == null)
            {
                logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {Messages.Error.PermissionDeniedReportNotAvailable}", Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                // The refusal comes back as a message string in a normal response, like the
                // invalid-user case above.
                return Messages.Error.PermissionDeniedReportNotAvailable;
            }
            // Caller's name identifier claim, captured here so the queued closures can log
            // failures against the API caller after the request has returned.
            var user = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            
            // Parameters are normalized so each name is wrapped in question marks: every existing
            // ? is stripped first, so an input named "?region" or "region" both become "?region?".
            // QueryValue and Value start equal, and QueryValue may be replaced below.
            var param = new List<Parameter>();

            //set parameters
            if (aPIQueue.Parameters != null)
            {
                foreach (var parameter in aPIQueue.Parameters)
                {
                    param.Add(new Parameter
                    {
                        Name = "?" + parameter.Name.Replace("?", "") + "?",
                        QueryValue = parameter.Value,
                        Value = parameter.Value,
                    });
                }
            }


            // The view for the assigned report supplies the parameter definitions that decide
            // which inputs are variable filters.
            var view = viewService.GetView(assignment.Name);
            foreach (var parameter in view!.Parameters)
            {
                // For a variable-filter parameter the caller's value is a filter name, not data:
                // QueryValue is swapped for the statement of the view's variable filter with that
                // name, while Value keeps the name. Example: Value "Active" picks the filter named
                // Active, and QueryValue becomes its statement.
                if (parameter.VariableFilter)
                {
                    // Comparison is exact, so only view parameter names written in the ?name? form
                    // built above can match a supplied parameter.
                    var p = param.FirstOrDefault(v => v.Name == parameter.Name);
                    if (p != null)
                    {
                        p.QueryValue = view.VariableFilters.FirstOrDefault(v => v.Name == p.Value)!.Statement;
                    }
                }
            }

            // The download queue is resolved from the request's service provider rather than taken
            // from the constructor-held background queue, so report runs and invitation emails go
            // to different queues.
            var taskQueueFactory = HttpContext.RequestServices.GetRequiredService<ITaskQueueFactory>();
            var taskQueue = taskQueueFactory.GetTaskQueue(Services.WebReportsKeys.TaskQueueTypes.QueueDownloadTaskQueue);

            // These references are captured by the queued closures, which run later and use them
            // together with a scope supplied by the queue.
            var assignmentLocal = assignment;
            var exportTypeLocal = aPIQueue.ExportType;
            var queueForRoleLocal = aPIQueue.QueueForRole;
            var parametersLocal = param;

            // Metadata travels with the work item, and the closures write the result bytes or a
            // failure mark into this same object. UserName falls back to the id string when the
            // account has no user name.
            var queueMetadata = new QueueWorkItemMetadata
            {
                ReportName = assignmentLocal.Name,
                ReportDescription = assignmentLocal.Description,
                ConnectionName = assignmentLocal.ConnectionName,
                UserId = userIdString,
                UserName = userID?.UserName ?? userIdString,
                QueueType = "InMemory"
            };

            // Download selects SaveForDownload with the requested export type; otherwise Save is
            // called without an export type. The two branches are otherwise the same.
            if (aPIQueue.Download)
            {
                queueMetadata.Action = "Download";
                // The blocking wait covers only the enqueue call; the report itself runs later on
                // the queue, so the Success returned below does not mean the report has finished.
                taskQueue.QueueAsync((cancellationToken, scope) =>
                {
                    try
                    {
                        // The storage service is resolved from the scope the queue passes in, not
                        // from the controller field, because the request scope and its services
                        // may already be disposed when the item runs.
                        var dataStorageService = scope.ServiceProvider.GetRequiredService<IDataStoragesService>();
                        this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | Executing Download Report: {assignmentLocal.Name}", Models.ApplicationNames.EXECUTIONS, null, userIdString, 0, assignmentLocal.Name);
                        // Queueing for the role passes the assignment's RoleId as the last
                        // argument; the per-user branch passes null there and relies on the user
                        // id.
                        if (queueForRoleLocal)
                        {
                            logger.LogApplication($"{Models.ApplicationNames.PARAMETERSCONTROLLER} | " +
                                $"Download for Role Initiated " +
                                $"for Role:{assignmentLocal.Role} " +
                                $"Connection: {assignmentLocal.ConnectionName} " +
                                $"View:{assignmentLocal.Name} " +
                                $"Initiated by:{userID?.UserName}.", Models.ApplicationNames.EXECUTIONS, LogErrorType.Info, userID?.Id);
                            // The bytes returned by the save call are kept on the metadata as the
                            // work item's result.
                            queueMetadata.SetResultDataBytes(dataStorageService.SaveForDownload(assignmentLocal.Name, assignmentLocal.Id, parametersLocal!, exportTypeLocal, userIdString, assignmentLocal.RoleId));
                        }
                        else
                        {
                            logger.LogApplication($"{Models.ApplicationNames.PARAMETERSCONTROLLER} | " +
                                        $"Download for user " +
                                        $"Initiated by:{userID?.UserName} " +
                                        $"Connection: {assignmentLocal.ConnectionName} " +
                                        $"View:{assignmentLocal.Name}.", Models.ApplicationNames.EXECUTIONS, LogErrorType.Info, userID?.Id);
                            queueMetadata.SetResultDataBytes(dataStorageService.SaveForDownload(assignmentLocal.Name, assignmentLocal.Id, parametersLocal!, exportTypeLocal, userIdString, null));
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions are marked on the metadata and logged rather than rethrown,
                        // so they do not escape the closure and the returned ValueTask completes
                        // either way.
                        queueMetadata.MarkExecutionFailed();
                        this.logger.LogApplication(ex, $"{Models.LoggingTemplates.ErrorAPIWEBREPORTCONTROLLER} | {ex.Message}", new LogAction() { ApplicationType = Models.ApplicationNames.WEBREPORTS, UserId = user, ErrorType = LogErrorType.Error });
                    }
                    // The work inside is synchronous, so an already completed ValueTask is
                    // returned.
                    return new ValueTask();
                }, queueMetadata).GetAwaiter().GetResult();
            }
            else
            {
                // Queue action: the same flow as the download branch, but results are saved
                // through Save with no export type.
                queueMetadata.Action = "Queue";
                taskQueue.QueueAsync((cancellationToken, scope) =>
                {
                    try
                    {
                        var dataStorageService = scope.ServiceProvider.GetRequiredService<IDataStoragesService>();
                        this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | Executing Queued Report: {assignmentLocal.Name}", Models.ApplicationNames.EXECUTIONS, null, userIdString, 0, assignmentLocal.Name);
                        // Role-wide queueing passes the assignment's RoleId; the per-user path
                        // passes null.
                        if (queueForRoleLocal)
                        {
                            logger.LogApplication($"{Models.ApplicationNames.PARAMETERSCONTROLLER} | " +
                                $"Queue for Role Initiated " +
                                $"for Role:{assignmentLocal.Role} " +
                                $"Connection: {assignmentLocal.ConnectionName} " +
                                $"View:{assignmentLocal.Name} " +
                                $"Initiated by:{userID?.UserName}.", Models.ApplicationNames.EXECUTIONS, LogErrorType.Info, userID?.Id);
                            queueMetadata.SetResultDataBytes(dataStorageService.Save(assignmentLocal.Name, assignmentLocal.Id, parametersLocal!, userIdString, assignmentLocal.RoleId));
                        }
                        else
                        {
                            logger.LogApplication($"{Models.ApplicationNames.PARAMETERSCONTROLLER} | " +
                                        $"Queue for user " +
                                        $"Initiated by:{userID?.UserName} " +
                                        $"Connection: {assignmentLocal.ConnectionName} " +
                                        $"View:{assignmentLocal.Name}.", Models.ApplicationNames.EXECUTIONS, LogErrorType.Info, userID?.Id);
                            queueMetadata.SetResultDataBytes(dataStorageService.Save(assignmentLocal.Name, assignmentLocal.Id, parametersLocal!, userIdString, null));
                        }
                    }
                    catch (Exception ex)
                    {
                        // As in the download branch, failures only mark the metadata and get
                        // logged.
                        queueMetadata.MarkExecutionFailed();
                        this.logger.LogApplication(ex, $"{Models.LoggingTemplates.ErrorAPIWEBREPORTCONTROLLER} | {ex.Message}", new LogAction() { ApplicationType = Models.ApplicationNames.WEBREPORTS, UserId = user, ErrorType = LogErrorType.Error });
                    }
                    return new ValueTask();
                }, queueMetadata).GetAwaiter().GetResult();
            }
            // Logged once the item has been enqueued, whichever branch was taken.
            this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {SystemMessages.QUEUEREPORT}", Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
            // Success only confirms enqueueing; the outcome of the run is recorded on the
            // metadata.
            return "Success";
        }

        /// <summary>
        /// Helper method to encode data storage view model.
        /// </summary>
        /// <param name="list">DataStorageViewModel</param>
        /// <param name="isAdmin">True if is admin</param>
        /// <param name="userID">user if</param>
        private List<DataStorageViewModel> EncodedOutput(List<DataStorageViewModel> list, bool isAdmin, string userID)
        {
            // Every storage id is replaced in place by its protected form. A role id is protected
            // when present, and an entry without one is marked deletable instead. An empty list is
            // returned unchanged.
            if (list.Any())
            {
                list.ForEach((l) =>
                {
                    l.Id = dataProtector.Protect(l.Id);
                    if (!string.IsNullOrEmpty(l.RoleId))
                        l.RoleId = dataProtector.Protect(l.RoleId);
                    else
                        l.IsDeleteEnabled = true;
                });
            }
            // The same list instance that came in is returned, now holding protected values.
            return list;
        }

        /// <summary>
        /// Returns a list of reports that are no longer queued.
        /// </summary>
        /// <param name="serviceCompletedparam">The username</param>
        /// <returns></returns>
        [Route("CompletedReports")]
        [RequireApiKeyPermission(ApiKeyPermission.CompletedReportsRead)]
        public List<ServiceCompleted> CompletedReports([FromBody] ServiceCompletedParameter serviceCompletedparam)
        {

            // Response items are built fresh so that only the chosen fields of each storage entry
            // are returned.
            var result = new List<ServiceCompleted>();
            // find Asp Id

            var user = userManager.FindByNameAsync(serviceCompletedparam.UserName);

            // The user lookup task is read through Result, which blocks until it completes; the
            // log entry records the found user's id.
            logger.LogApplication($"{Models.ApplicationNames.API_CONTROLLER} | {SystemMessages.RETRIVINGCOMPLETEDREPORTS}", Models.ApplicationNames.WEBREPORTS, null, user.Result.Id.ToString());

            // Storages for the user are fetched, and those whose report type equals the in-memory
            // report type are left out of the list.
            var data = dataStoragesService.GetDataStoragesAsync(user.Result.Id.ToString()).GetAwaiter().GetResult().Where(a => a.ReportType != Services.WebReportsKeys.ReportType.IN_MEMORY.ToString()).ToList();
            // Ids are protected before being copied into the response, so both ID and the
            // storageId in each URL carry the protected value.
            data = EncodedOutput(data, false, user.Id.ToString());

            foreach (var item in data)
            {
                var tmp = new ServiceCompleted();
                tmp.CreationDate = item.CreationDate;
                tmp.Name = item.ReportName;
                tmp.ID = item.Id;
                tmp.ConnectionProfile = item.ConnectionProfileName;
                if (item.IsDownloadable)
                {
                    tmp.URL = $"{HttpContext.Request.Scheme}://{HttpContext.Request.Host}/Reports/DownloadReport?storageId={item.Id}";
                    tmp.ExportType = item.ExportFileType;
                }
                else
                {
                    tmp.URL = $"{HttpContext.Request.Scheme}://{HttpContext.Request.Host}/VisualizeExternal/Report/{item.ShortURL}/?type={item.ReportType.ToString()}";
                }
                tmp.Type = item.ReportType;
                tmp.IsDownloadable = item.IsDownloadable;
                result.Add(tmp);
            }

            return result;
        }
        #endregion

        #region Add or update Report
        /// <summary>
        /// Create or updates a report and assigns it.
        /// </summary>
        /// <param name="view">The publish parameter</param>
        /// <returns>Success or error caught.</returns>
        [Route("PublishReport")]
        [RequireApiKeyPermission(ApiKeyPermission.ReportsPublish)]
        public string PublishReport(PublishParameter view)
        {
            // Everything runs inside one try, so any exception from the lookups or the saves turns
            // into the plain string Error.
            try
            {
                var user = User?.FindFirstValue(ClaimTypes.NameIdentifier);
                logger.LogApplication($"{Models.ApplicationNames.API_CONTROLLER} | {SystemMessages.PUBLISHINGREPORT}:{view.viewName}", Models.ApplicationNames.WEBREPORTS, null, user);
                // Reports are matched by name, so publishing an existing name updates that report
                // instead of adding a second one.
                Report? report = dbContext.Reports.AsQueryable().Where(a => a.Name == view.viewName).FirstOrDefault();
                // Update or add Report
                if (report == null)
                {
                    // A new ViewId is drawn repeatedly until no stored report already uses it, so
                    // an insert never reuses an existing ViewId.
                    string newGuid;
                    do
                    {
                        newGuid = Guid.NewGuid().ToString();
                    }
                    while (dbContext.Reports.Any(r => r.ViewId == newGuid));

                    // Empty strings for definition, category and description are stored as null;
                    // the definition text is stored as UTF-8 bytes.
                    dbContext.Reports.Add(new Report
                    {
                        ViewId = newGuid,
                        Name = view.viewName,
                        Definition = string.IsNullOrEmpty(view.viewInfo) ? null : Encoding.UTF8.GetBytes(view.viewInfo),
                        Category = string.IsNullOrEmpty(view.category) ? null : view.category,
                        Description = string.IsNullOrEmpty(view.description) ? null : view.description
                    });
                }
                else
                {
                    // On update the definition is always replaced, but category and description
                    // change only when supplied: null keeps the old value, while an empty string
                    // overwrites it.
                    report.Definition = Encoding.UTF8.GetBytes(view.viewInfo);
                    if (view.category != null)
                        report.Category = view.category;
                    if (view.description != null)
                        report.Description = view.description;

                    dbContext.Reports.Update(report);
                }

                // Saved before the assignment step, so the report row is committed even if
                // assigning later fails.
                dbContext.SaveChanges();

                // Assign Connection profile.
                if (view.roles != null && view.conProfiles != null && view.reportTypes != null)
                {
                    // Assignment runs only when roles, connection profiles and report types are
                    // all given. The comma-separated names are split with empty entries dropped
                    // and each is trimmed before lookup, so "Sales, Ops" resolves Sales and Ops.
                    string[] conProfiles = view.conProfiles.Split(",", StringSplitOptions.RemoveEmptyEntries);
                    string[] roles = view.roles.Split(",", StringSplitOptions.RemoveEmptyEntries);
                    string connectionStr = "";
                    string roleStr = "";
                    foreach (var connection in conProfiles)
                    {
                        var conProfile = dbContext.ConnectionProfiles.AsQueryable().Where(a => a.ProfileName == connection.Trim()).FirstOrDefault();
                        // Ids are collected into a comma-joined string and split again below.
                        // Example: profiles 3 and 7 give "3,7,", which splits to "3" and "7".
                        connectionStr += conProfile.ConnectionProfileId + ",";
                    }
                    foreach (var role in roles)
                    {
                        var roleFromDatabase = dbContext.Roles.AsQueryable().Where(a => a.Name == role.Trim()).FirstOrDefault();
                        roleStr += roleFromDatabase.Id + ",";
                    }
                    // Assign report
                    var reportItem = new ReportItem
                    {
                        Name = view.viewName,
                        Connections = connectionStr.Split(',', StringSplitOptions.RemoveEmptyEntries),
                        Roles = roleStr.Split(',', StringSplitOptions.RemoveEmptyEntries),
                        Types = view.reportTypes.Split(',', StringSplitOptions.RemoveEmptyEntries),
                        Expiration = view.numberOfExpDays,
                        Category = view.category,
                        Description = view.description
                    };

                    // A failed assignment returns the service's message, while the report saved
                    // above stays in place.
                    Result assignResult = availableReports.AddReportAssignment(reportItem).GetAwaiter().GetResult();
                    if (!assignResult.Succeeded)
                    {
                        return assignResult.Message;
                    }

                    logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {SystemMessages.ADDINGREPORTASSIGNMENT}: {reportItem.Name}", Models.ApplicationNames.WEBREPORTS, null, user);
                    return "Success";
                }
                else
                {
                    // Without all three assignment inputs the report is still saved, and Success
                    // is returned with no assignment made.
                    return "Success";
                }

            }
            catch (Exception ex)
            {
                return "Error";
            }

        }


        #endregion

        #region UDFs
        /// <summary>
        /// Add a user define field.
        /// </summary>
        /// <param name="udfs">Defined User Fields.</param>
        /// <returns>Success or a failure message</returns>
        [Route("AddDefinedFields")]
        [RequireApiKeyPermission(ApiKeyPermission.DefinedFieldsManage)]
        public string AddDefinedFields(List<UDF> udfs)
        {
            // Each field is handled on its own: an exception on one is logged and the loop moves
            // on, and the method returns Success regardless.
            foreach (var udf in udfs)
            {
                try
                {
                    // Null entries and entries without a name are skipped without any log entry.
                    if (udf != null)
                    {
                        if (!string.IsNullOrEmpty(udf.Name))
                        {
                            // Each text goes through the SQL-injection cleaner. A detection is
                            // only logged, and the cleaned value is used either way.
                            SQLInjectionModel injByName = udf.Name.ClearSQLInjection();
                            if (injByName.found)
                            {
                                logger.LogApplication($"{Models.ApplicationNames.MANAGEMENTCONTROLLER} | {Messages.SQLInjectionDetected} {injByName.Message}", Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                            }
                            udf.Name = injByName.value;

                            SQLInjectionModel injByQueryId = udf.QueryIdentifier.ClearSQLInjection();
                            if (injByQueryId.found)
                            {
                                logger.LogApplication($"{Models.ApplicationNames.MANAGEMENTCONTROLLER} | {Messages.SQLInjectionDetected} {injByQueryId.Message}", Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                            }
                            // Question marks are removed after cleaning, so "?region?" is stored
                            // as "region"; QueueReport adds the surrounding ? to parameter names
                            // itself.
                            udf.QueryIdentifier = injByQueryId.value.Replace("?", string.Empty);

                            SQLInjectionModel injDesc = udf.Desc.ClearSQLInjection();
                            if (injDesc.found)
                            {
                                logger.LogApplication($"{Models.ApplicationNames.MANAGEMENTCONTROLLER} | {Messages.SQLInjectionDetected} {injDesc.Message}", Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                            }
                            udf.Desc = injDesc.value;

                            // The cleaned name, identifier and description are passed to the
                            // service, and success is logged after the call returns.
                            definedFieldService.AddDefineField(udf.Name, udf.QueryIdentifier, udf.Desc);
                            this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {SystemMessages.AddingUDF} {udf.Name}", Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | Error adding defined field: {udf.Name}: {ex.Message}", Models.ApplicationNames.WEBREPORTS, LogErrorType.Error, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                }
            }
            return "Success";

        }


        /// <summary>
        /// Delete a defined field by removing all records of a user field management.
        /// </summary>
        /// <param name="udfs">Defined User Fields.</param>
        /// <returns>Success or a failure message</returns>
        [Route("DelDefinedFields")]
        [RequireApiKeyPermission(ApiKeyPermission.DefinedFieldsManage)]
        public string DelDefinedFields(List<UDF> udfs)
        {
            // Unlike adding, the first exception stops the loop and returns an error text, and
            // fields deleted before it stay deleted.
            foreach (var udf in udfs)
            {
                // The lookup is by exact name and runs before the try, so an exception thrown by
                // this query is not caught by the handler below.
                var found = dbContext.DefinedFields.FirstOrDefault(f => f.Name == udf.Name);
                try
                {

                    // An unknown name is only logged as a warning and does not change the Success
                    // result.
                    if (found != null)
                    {
                        this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {SystemMessages.DELETINGUDF} {udf.Name}", Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                        definedFieldService.Delete(found.Id);
                    }
                    else
                    {
                        this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {Messages.Error.CannotFindUDF} {udf.Name}", Models.ApplicationNames.WEBREPORTS, LogErrorType.Warrning, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                    }
                }
                catch (Exception ex)
                {
                    this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {Messages.Error.AppendErrorDeletingUDF}{udf.Name}: {ex.Message}", Models.ApplicationNames.WEBREPORTS, LogErrorType.Error, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                    return $"Error deleting defined Field:{udf.Name}: {ex.Message}";
                }
            }
            return "Success";
        }

        /// <summary>
        /// updates an existing defined user field.
        /// </summary>
        /// <param name="udfs">Defined User Fields.</param>
        /// <returns>Success or a failure message</returns>
        [Route("UpdateDefinedFields")]
        [RequireApiKeyPermission(ApiKeyPermission.DefinedFieldsManage)]
        public string UpdateDefinedFields(List<UDF> udfs)
        {
            foreach (var udf in udfs)
            {
                try
                {
                    // Fields are found by their name, so a name cannot be changed through this
                    // call; writing it back leaves it the same.
                    var found = dbContext.DefinedFields.FirstOrDefault(f => f.Name == udf.Name);
                    if (found != null)
                    {
                        found.Name = udf.Name;
                        SQLInjectionModel injByQueryId = udf.QueryIdentifier.ClearSQLInjection();
                        if (injByQueryId.found)
                        {
                            logger.LogApplication($"{Models.ApplicationNames.MANAGEMENTCONTROLLER} | {Messages.SQLInjectionDetected} {injByQueryId.Message}", Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                        }
                        // The identifier is cleaned and stripped of ? exactly as in
                        // AddDefinedFields, so both paths store identifiers in the same form.
                        found.QueryIdentifier = injByQueryId.value.Replace("?", string.Empty);
                        // The description is stored as supplied, without the cleaning that is
                        // applied to the identifier.
                        found.Description = udf.Desc;
                        // Each field is saved on its own, so earlier updates persist when a later
                        // one fails and the error text is returned.
                        dbContext.SaveChanges();
                        this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {SystemMessages.UpedatedDefinedField} {udf.Name} ", Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                    }
                    else
                    {
                        this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {Messages.Error.CannotFindDefinedField}{udf.Name}", Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                    }
                }
                catch (Exception ex)
                {
                    this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {Messages.Error.AppendErrorUpdatingDefinedField}{udf.Name}: {ex.Message}", Models.ApplicationNames.WEBREPORTS, LogErrorType.Error, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                    return "Error updating defined field: " + udf.Name + ": " + ex.Message;
                }
            }
            return "Success";
        }

        /// <summary>
        /// Sets a user,key value pairs of defined user fields.
        /// </summary>
        /// <param name="usersUDFs">UDFs for each user</param>
        /// <returns>Success or a failure message</returns>
        [Route("SetUsersDefinedFields")]
        [RequireApiKeyPermission(ApiKeyPermission.DefinedFieldsManage)]
        public string SetUsersDefinedFields(List<UsersUDFs> usersUDFs)
        {
            // Collects non-fatal problems (a missing user, a missing field or a failed update) so
            // processing continues and the result becomes Completed with Errors.
            bool error = false;
            foreach (var item in usersUDFs)
            {
                IdentityUser? requestedUser = userManager.FindByNameAsync(item.UserName).GetAwaiter().GetResult();
                if (requestedUser == null)
                {
                    error = true;
                    this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {Messages.Error.AppendUserNotFound}" + item.UserName, Models.ApplicationNames.WEBREPORTS, LogErrorType.Warrning, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                    continue;
                }
                // The management service's user model is loaded and mirrored into a view model;
                // field edits are made on the view model's list and assigned back to user before
                // saving.
                var user = managementService.GetUserAsync(requestedUser.Id).GetAwaiter().GetResult();
                var userViewModel = new UserUpdateViewModel
                {
                    Name = user.Name,
                    Email = user.Email,
                    Roles = user.Role,
                    UserId = user.CurrentId,
                    DefineFields = user.DefineFields,
                    SelectedDefineFieldsIds = user.SelectedDefineFieldsIds,
                    NewDefineFieldsIds = user.NewDefineFieldsIds,
                };
                foreach (var udf in item.UDFs)
                {
                    // When the user already has values, an existing value for the same field id is
                    // overwritten and a new one is appended. The view model and user hold the same
                    // list reference, so both see each change.
                    if (userViewModel.NewDefineFieldsIds != null && userViewModel.NewDefineFieldsIds.Any())
                    {
                        var def = dbContext.DefinedFields.FirstOrDefault(f => f.Name == udf.Name);
                        if (def == null)
                        {
                            error = true;
                            this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {Messages.Error.CannotFindDefinedField}{udf.Name}", Models.ApplicationNames.WEBREPORTS, LogErrorType.Warrning, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                            // continue skips only this field; the remaining fields and the user
                            // update still run.
                            continue;
                        }
                        var exist = userViewModel.NewDefineFieldsIds.FirstOrDefault(f => f.IdExp == def.Id);
                        if (exist != null)
                        {
                            SQLInjectionModel sqlInjectionExistvalue = udf.Value.ClearSQLInjection();
                            if (sqlInjectionExistvalue.found)
                            {
                                logger.LogApplication($"{Models.ApplicationNames.MANAGEMENTCONTROLLER} | {Messages.SQLInjectionDetected} {sqlInjectionExistvalue.Message}", Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                            }
                            // The cleaned value replaces the old one in place inside the shared
                            // list.
                            exist.Value = sqlInjectionExistvalue.value;
                        }
                        else
                        {
                            SQLInjectionModel sqlInjectionNonExistvalue = udf.Value.ClearSQLInjection();
                            if (sqlInjectionNonExistvalue.found)
                            {
                                logger.LogApplication($"{Models.ApplicationNames.MANAGEMENTCONTROLLER} | {Messages.SQLInjectionDetected} {sqlInjectionNonExistvalue.Message}", Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                            }
                            userViewModel.NewDefineFieldsIds.Add(new Core.Models.Item { IdExp = def.Id, Value = sqlInjectionNonExistvalue.value });
                            user.NewDefineFieldsIds = userViewModel.NewDefineFieldsIds;
                        }
                    }
                    else
                    {
                        // A user with no values gets a new list holding this field. Once it holds
                        // an entry, later fields in the same request take the branch above and
                        // merge into it.
                        userViewModel.NewDefineFieldsIds = new List<Core.Models.Item>();
                        var def = dbContext.DefinedFields.FirstOrDefault(f => f.Name == udf.Name);
                        if (def == null)
                        {
                            error = true;
                            this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {Messages.Error.CannotFindDefinedField}{udf.Name}", Models.ApplicationNames.WEBREPORTS, LogErrorType.Warrning, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                            continue;
                        }
                        SQLInjectionModel sqlInjectionNewKVPValue = udf.Value.ClearSQLInjection();
                        if (sqlInjectionNewKVPValue.found)
                        {
                            logger.LogApplication($"{Models.ApplicationNames.MANAGEMENTCONTROLLER} | {Messages.SQLInjectionDetected} {sqlInjectionNewKVPValue.Message}", Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                        }
                        userViewModel.NewDefineFieldsIds.Add(new Core.Models.Item { IdExp = def.Id, Value = sqlInjectionNewKVPValue.value });
                        user.NewDefineFieldsIds = userViewModel.NewDefineFieldsIds;
                    }
                    // The log records the value as requested, not the cleaned value that is
                    // stored.
                    logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {SystemMessages.SettingUDF}{udf.Name} to {udf.Value}" +
                                   $" for User: {item.UserName}", Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                }
                // One update per user after all of its fields are applied; SelectedDefineFieldsIds
                // is passed on unchanged here, unlike the removal path, which rebuilds it.
                var status = managementService.UpdateUserAsync(user).GetAwaiter().GetResult();
                if (!status.Succeeded)
                {
                    error = true;
                    this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {Messages.Error.ErrorUpdatingUserDefinedFieldDetails} {requestedUser.UserName} - {status.Message}", Models.ApplicationNames.WEBREPORTS, LogErrorType.Error, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                }
            }
            logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {SystemMessages.FinishedUpdatingUserDefineFields}", Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
            // Any recorded problem downgrades the whole batch to Completed with Errors, even
            // though the other users were updated.
            if (error)
            {
                return "Completed with Errors";
            }
            return "Success";
        }

        /// <summary>
        /// Method removes existing defined user fields 
        /// or all the defined user fields if not defined.
        /// </summary>
        /// <param name="usersUDFs">List of user and define user fields to removeds</param>
        /// <returns>Success or a failure message</returns>
        [Route("RemoveUsersDefinedFields")]
        [RequireApiKeyPermission(ApiKeyPermission.DefinedFieldsManage)]
        public string RemoveUsersDefinedFields(List<UsersUDFs> usersUDFs)
        {
            // Tracks failed lookups and updates; unknown field names are only warned about and do
            // not set this flag.
            bool error = false;
            foreach (var item in usersUDFs)
            {
                IdentityUser? requestedUser = userManager.FindByNameAsync(item.UserName).GetAwaiter().GetResult();
                if (requestedUser == null)
                {
                    error = true;
                    this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {Messages.Error.AppendUserNotFound}" + item.UserName, Models.ApplicationNames.WEBREPORTS, LogErrorType.Warrning, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                    continue;
                }
                var user = managementService.GetUserAsync(requestedUser.Id).GetAwaiter().GetResult();
                var userViewModel = new UserUpdateViewModel
                {
                    Name = user.Name,
                    Email = user.Email,
                    Roles = user.Role,
                    UserId = user.CurrentId,
                    DefineFields = user.DefineFields,
                    SelectedDefineFieldsIds = user.SelectedDefineFieldsIds,
                    NewDefineFieldsIds = user.NewDefineFieldsIds,
                };
                foreach (var udf in item.UDFs)
                {
                    // Removal acts only when the user already has values; for a user with none,
                    // the loop changes nothing, but the selected ids and the update below still
                    // run.
                    if (userViewModel.NewDefineFieldsIds != null && userViewModel.NewDefineFieldsIds.Any())
                    {
                        var def = dbContext.DefinedFields.FirstOrDefault(f => f.Name == udf.Name);
                        if (def == null)
                        {
                            this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {Messages.Error.CannotFindDefinedField}{udf.Name}", Models.ApplicationNames.WEBREPORTS, LogErrorType.Warrning, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                            continue;
                        }
                        // found is null when the user has no value for this field; Remove then
                        // returns false and leaves the list as it was.
                        var found = userViewModel.NewDefineFieldsIds.FirstOrDefault(f => f.IdExp == def.Id);
                        userViewModel.NewDefineFieldsIds.Remove(found);
                        user.NewDefineFieldsIds = userViewModel.NewDefineFieldsIds;
                        logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {SystemMessages.REMOVINGUDF}{udf.Name}({udf.Value}) for User: {item.UserName}", Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                    }

                }
                // The selected id array is rebuilt from what remains, or set to null when nothing
                // is left. Example: remaining field ids 4 and 9 give the array [4, 9].
                if (user.NewDefineFieldsIds == null || user.NewDefineFieldsIds.Count == 0)
                {
                    user.SelectedDefineFieldsIds = null;
                }
                else
                {
                    user.SelectedDefineFieldsIds = user.NewDefineFieldsIds.Select(f => f.IdExp).ToArray();

                }
                var status = managementService.UpdateUserAsync(user).GetAwaiter().GetResult();
                if (!status.Succeeded)
                {
                    error = true;
                    this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {Messages.Error.ErrorRemovingUserDefinedFields}{requestedUser.UserName} - {status.Message}", Models.ApplicationNames.WEBREPORTS, LogErrorType.Error, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                }
                // The removal message is logged for every user that was found, including when the
                // update just above did not succeed.
                var appendSuccessRemoveMessage = "Removed user defined field(s): " + requestedUser.UserName;
                this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | " + appendSuccessRemoveMessage, Models.ApplicationNames.WEBREPORTS, LogErrorType.Info, User?.FindFirstValue(ClaimTypes.NameIdentifier));

            }
            logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {SystemMessages.FinishedUpdatingUserDefineFields}", Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
            if (error)
            {
                return "Completed with Errors";
            }
            return "Success";
        }

        /// <summary>
        /// Returns the defined user fields.
        /// </summary>
        /// <returns>List of defined user fields</returns>
        [Route("UserDefinedFields")]
        [RequireApiKeyPermission(ApiKeyPermission.DefinedFieldsManage)]
        public DefinedFieldResult UserDefinedFields()
        {
            // DefinedFields starts empty, so a failure still returns a result with a list and
            // carries the error text in Message.
            var result = new DefinedFieldResult
            {
                DefinedFields = new()
            };
            try
            {
                this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {SystemMessages.RetrievingDefinedFields}", Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                // The cast requires GetAll to return a List<DefinedField>; any other runtime type
                // throws here and is reported through Message.
                var data = (List<DefinedField>)definedFieldService.GetAll();
                foreach (var definedField in data)
                {
                    // Only the name, description and query identifier of each field are exposed;
                    // the id is not.
                    result.DefinedFields.Add(new UDF { Name = definedField.Name, Desc = definedField.Description, QueryIdentifier = definedField.QueryIdentifier });
                }
                result.Message = "Success";
                return result;
            }
            catch (Exception ex)
            {
                result.Message = Messages.Error.AppendErrorMessage + ex.Message;
                return result;
            }
        }

        #endregion

        #region admin API Methods
        /// <summary>
        /// Returns a list of connection names available.
        /// </summary>
        /// <returns>List of connection names</returns>
        [Route("Connections")]
        [RequireApiKeyPermission(ApiKeyPermission.ConnectionsRead)]
        public List<string> Connections()
        {
            try
            {
                this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {SystemMessages.RETRIEVEDATASOURCE}", Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                // Only profile names are returned. On an exception the error is logged and an
                // empty list is returned, which looks the same as having no profiles.
                var data = dbContext.ConnectionProfiles.ToList();
                var result = new List<string>();
                for (int i = 0; i <= data.Count() - 1; i++)
                {
                    result.Add(data[i].ProfileName);
                }
                return result;
            }
            catch (Exception ex)
            {
                this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {Models.LoggingTemplates.ERRORRETRIEVEDATASOURCE}" + ex.Message, Models.ApplicationNames.WEBREPORTS, LogErrorType.Error, User?.FindFirstValue(ClaimTypes.NameIdentifier));
            }
            return new List<string>();
        }

        /// <summary>
        /// Return a list of roles available.
        /// </summary>
        /// <returns>List of roles and their names</returns>
        [Route("Roles")]
        [RequireApiKeyPermission(ApiKeyPermission.UsersRolesManage)]
        public List<string> Roles()
        {
            try
            {
                this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {SystemMessages.RETRIEVEROLES}", Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                // Same pattern as Connections: role names only, and an empty list after a logged
                // failure.
                var data = roleManager.Roles.ToList();
                List<string> result = new List<string>();
                for (int i = 0; i <= data.Count() - 1; i++)
                {
                    result.Add(data[i].Name);
                }
                return result;
            }
            catch (Exception ex)
            {
                this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {Models.LoggingTemplates.ERRORRETRIEVEROLES}" + ex.Message, Models.ApplicationNames.WEBREPORTS, LogErrorType.Error, User?.FindFirstValue(ClaimTypes.NameIdentifier));
            }
            return new List<string>();
        }

        /// <summary>
        /// Returns a list of users and their roles.
        /// </summary>
        /// <returns></returns>
        [Route("GetUsersList")]
        [RequireApiKeyPermission(ApiKeyPermission.UsersRolesManage)]
        public IList<string> GetUsersList(bool syncFromOkta = false)
        {
            var userList = new List<string>();
            // Returns the user name of every identity user, unfiltered, and logs the retrieval
            // afterwards.
            userList = this.userManager.Users.Select(u => u.UserName).ToList();
            this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {SystemMessages.RETRIEVINGUSERS}", Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
            return userList;
        }

        /// <summary>
        /// Adds new roles
        /// </summary>
        /// <param name="roles">A list of the roles to add</param>
        /// <returns>Success or a failure message</returns>
        [Route("AddRoles")]
        [RequireApiKeyPermission(ApiKeyPermission.UsersRolesManage)]
        public string AddRoles(List<string> roles)
        {
            // Roles are created in order, and the first failure returns the service's message;
            // roles created before it remain.
            foreach (var role in roles)
            {
                var result = this.managementService.CreateRoleAsync(role).GetAwaiter().GetResult();
                if (result.Succeeded)
                {
                    this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {SystemMessages.NewRole}" + role, Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                }
                else
                {
                    this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {Messages.Error.AppendErrorAddingRole}" + result.Message, Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                    return result.Message;
                }
            }
            return "Success";
        }

        /// <summary>
        /// Deletes roles.
        /// </summary>
        /// <param name="roles">The roles to delete</param>  
        /// <returns>Success or a failure message</returns> 
        [Route("DeleteRoles")]
        [RequireApiKeyPermission(ApiKeyPermission.UsersRolesManage)]
        public string DeleteRoles(List<string> roles)
        {
            // Roles are deleted by name in order, and the first failure stops the loop with the
            // service's message; earlier deletions stay done.
            foreach (var role in roles)
            {
                var result = this.managementService.DeleteRoleByNameAsync(role).GetAwaiter().GetResult();
                if (result.Succeeded)
                {
                    this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {SystemMessages.DeletedRole}" + role, Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                }
                else
                {
                    this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {Messages.Error.AppendErrorDeleteRole}" + result.Message, Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                    return result.Message;
                }
            }
            return "Success";
        }

        /// <summary>
        /// Assigns roles to an exiting user. 
        /// </summary>
        /// <param name="usersRoles">List user and their roles</param>
        /// <returns>Success or a failure message</returns>
        [Route("AssignRolesToUsers")]
        [RequireApiKeyPermission(ApiKeyPermission.UsersRolesManage)]
        public string AssignRolesToUsers(List<UsersRoles> usersRoles)
        {
            try
            {
                // Entries are processed in order; a user that cannot be found ends the whole call
                // with User Not Found, and changes to earlier users stay applied.
                foreach (var item in usersRoles)
                {
                    this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {SystemMessages.AddingRolesToUser}" +
                        $": {item.UserName}, {string.Join(",", item.Roles)}", Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                    var user = userManager.FindByNameAsync(item.UserName).GetAwaiter().GetResult();
                    if (item.Roles != null && user != null)
                    {
                        // ClearRoles removes every current role first, so the listed roles replace
                        // the user's roles instead of being added to them.
                        if (item.ClearRoles)
                        {
                            var requestedRoles = userManager.GetRolesAsync(user).GetAwaiter().GetResult();
                            userManager.RemoveFromRolesAsync(user, requestedRoles).GetAwaiter().GetResult();

                        }
                        foreach (var role in item.Roles)
                        {
                            // Each listed role is added in turn; the individual results are kept
                            // in result but do not change the return value.
                            var result = userManager.AddToRoleAsync(user, role).GetAwaiter().GetResult();
                        }
                        this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | Added Roles to User" +
                        $": {item.UserName}, {string.Join(",", item.Roles)}", Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                    }
                    else
                    {
                        if (item.Roles == null)
                        {
                            this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {Messages.Error.AppendNoRoles}" + item.UserName, Models.ApplicationNames.WEBREPORTS, LogErrorType.Warrning, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                            return "No Roles";
                        }
                        this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {Messages.Error.AppendUserNotFound}" + item.UserName, Models.ApplicationNames.WEBREPORTS, LogErrorType.Warrning, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                        return "User Not Found";
                    }
                }
                return "Success";
            }
            catch (Exception ex)
            {
                // Exceptions are returned as their message text instead of an error status.
                return ex.Message;
            }
        }

        /// <summary>
        /// removes roles from the assigned user.
        /// </summary>
        /// <param name="usersRoles">List user and their roles</param>  
        /// <returns>Success or a failure message</returns>
        [Route("RemoveRolesFromUsers")]
        [RequireApiKeyPermission(ApiKeyPermission.UsersRolesManage)]
        public string RemoveRolesFromUsers(List<UsersRoles> usersRoles)
        {
            try
            {
                foreach (var item in usersRoles)
                {
                    this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {SystemMessages.RemovingRolesToUsers}" +
                        $": {item.UserName}, {string.Join(",", item.Roles)}", Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                    var user = userManager.FindByNameAsync(item.UserName).GetAwaiter().GetResult();
                    if (item.Roles != null && user != null)
                    {
                        // Only the listed roles are removed, one by one; the user's other roles
                        // stay.
                        foreach (var role in item.Roles)
                        {
                            var result = userManager.RemoveFromRoleAsync(user, role).GetAwaiter().GetResult();
                        }
                        this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | Removed Roles from User" +
                        $": {item.UserName}, {string.Join(",", item.Roles)}", Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                    }
                    else
                    {
                        if (item.Roles == null)
                        {
                            this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {Messages.Error.AppendNoRoles}" + item.UserName, Models.ApplicationNames.WEBREPORTS, LogErrorType.Warrning, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                            return "No Roles";
                        }
                        this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {Messages.Error.AppendUserNotFound}" + item.UserName, Models.ApplicationNames.WEBREPORTS, LogErrorType.Warrning, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                        return "User Not Found";
                    }
                }
                return "Success";
            }
            catch (Exception ex)
            {
                // As in AssignRolesToUsers, an exception is returned as its message text.
                return ex.Message;
            }
        }

        /// <summary>
        /// Sends invitation emails to users.
        /// </summary>
        /// <param name="inviteUsers">The requested invitation information</param>
        /// <returns>Success or a failure message</returns>
        [Route("InviteUsers")]
        [RequireApiKeyPermission(ApiKeyPermission.UsersRolesManage)]
        public string InviteUsers(List<InviteUsers> inviteUsers)
        {
            bool error = false;
            foreach (var inviteUser in inviteUsers)
            {
                // An email whose domain fails the tenant check stops the loop at once with break,
                // so later invitations in the list are not processed; the error is logged and
                // added to ModelState.
                bool isEmailValidDomain = this.registrationTenantsService.CheckIfEmailDomainIsValid(inviteUser.Email, false);
                if (isEmailValidDomain == false)
                {
                    this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {Messages.Error.AppendErrorCreatingUser}" + inviteUser.Email + ", User email domain is not valid, check tenants license validation.", Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                    ModelState.AddModelError("Emails", "User email domain is not valid, check tenants license validation.");
                    error = true;
                    break;
                }
                // Existing accounts are matched by email ignoring case; a match is logged as an
                // error and that invitation is skipped.
                var foundUser = userManager.Users.FirstOrDefault(u => u.Email.ToLower() == inviteUser.Email.ToLower());
                if (foundUser == null)
                {
                    // get connections
                    var conActList = new List<int>();
                    // Unknown connection profile names are logged and skipped, marking the result
                    // Completed with Errors, while the invitation still goes ahead with the
                    // profiles that were found.
                    foreach (var connection in inviteUser.Connections)
                    {
                        var con = dbContext.ConnectionProfiles.AsQueryable().Where(a => a.ProfileName == connection).FirstOrDefault();
                        if (con == null)
                        {
                            error = true;
                            this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | Connection profile not found: " + connection, Models.ApplicationNames.WEBREPORTS, LogErrorType.Warrning, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                            continue;
                        }
                        conActList.Add(con.ConnectionProfileId);
                    }

                    // get roles
                    var roleActList = new List<string>();
                    // Role names are turned into role ids for the invitation account.
                    foreach (var role in inviteUser.Roles)
                    {
                        IdentityRole roll = roleManager.FindByNameAsync(role).GetAwaiter().GetResult();
                        roleActList.Add(roll.Id);
                    }
                    var userViewModel = new UserViewModel
                    {
                        Email = inviteUser.Email,
                        Role = roleActList.ToArray(),
                        SelectedConnectionProfiles = conActList.ToArray()
                    };

                    // The account is created before any email is queued; the background work later
                    // finds this user by email.
                    var result = this.managementService.CreateUserInvitationAccountAsync(userViewModel).GetAwaiter().GetResult();
                    // When creation does not succeed, nothing is queued and the loop moves on to
                    // the next invitation.
                    if (result.Succeeded)
                    {
                        // The activation URL is built now from the request's scheme and host,
                        // because the queued work runs outside the request.
                        string activationURL = $"{HttpContext.Request.Scheme}://{HttpContext.Request.Host}/Home/Activation";
                        // Email sending runs on the background queue with a scope the queue
                        // supplies, and the using block disposes that scope when the work ends.
                        backgroundTaskQueue.QueueAsync(async (tokne, scope) =>
                        {
                            using (scope)
                            {
                                var userManagerScope = scope.ServiceProvider.GetService<UserManager<IdentityUser>>();
                                var emailSenderScope = scope.ServiceProvider.GetService<IEmailSender>();

                                var protectorProvider = scope.ServiceProvider.GetService<IDataProtectionProvider>();
                                var vaultServiceD = scope.ServiceProvider.GetService<IKeyVaultService>();
                                // This protector uses the vault's Default purpose, not the
                                // controller's KeyControllers purpose, so the id in the link
                                // unprotects only with a protector built for Default.
                                var dataProtectorScope = protectorProvider.CreateProtector(vaultServiceD.Default);


                                var user = await userManagerScope.FindByEmailAsync(userViewModel.Email);
                                var userId = dataProtectorScope.Protect(user.Id.ToString());
                                // The confirmation token, the reset token and the protected user
                                // id become the e, t and i query values of the link; both tokens
                                // are URL-encoded first.
                                var token = userManagerScope.GenerateEmailConfirmationTokenAsync(user).GetAwaiter().GetResult();
                                var restToken = userManagerScope.GeneratePasswordResetTokenAsync(user).GetAwaiter().GetResult();

                                var callbackUrl = $"{activationURL}/?e={System.Net.WebUtility.UrlEncode(token)}&t={System.Net.WebUtility.UrlEncode(restToken)}&i={userId}";
                                // The link replaces the [@InvitationLink] placeholder in the
                                // invitation template before the email is sent to the user's
                                // address.
                                var templateEmail = NorvaVel.Reports.Services.Templates.EmailTemplates.Invitation().Replace("[@InvitationLink]", callbackUrl);
                                emailSenderScope.Send(user.Email, "WebReports - Account activation", templateEmail);
                            }

                        });

                        // Logged once the email work is queued, before the email has actually been
                        // sent.
                        this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {SystemMessages.INVITEDUSER}" + inviteUser.Email, Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                    }
                }
                else
                {
                    error = true;
                    this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {Messages.Error.AppendErrorCreatingUser}" + inviteUser.Email + $", {Messages.Error.UserEmailExisting}", Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                    ModelState.AddModelError("Emails", "User email (" + inviteUser.Email + ") is already assigned to existing profile. Please remove it from invitation list.");
                }
            }
            if (error)
            {
                return "Completed with Errors";
            }
            return "Success";
        }

        /// <summary>
        /// Deletes users from the system if the user name is available
        /// </summary>
        /// <param name="users">List of users to be removed</param>
        /// <returns>Success or a failure message</returns>
        [Route("DeleteUsers")]
        [RequireApiKeyPermission(ApiKeyPermission.UsersRolesManage)]
        public string DeleteUsers(List<string> users)
        {
            try
            {
                // Users are deleted in order; the first unknown name or failed deletion returns
                // immediately, and earlier deletions stay done.
                foreach (var userName in users)
                {
                    this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {SystemMessages.DeletingUser}" + userName, Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                    var user = userManager.FindByNameAsync(userName).GetAwaiter().GetResult();
                    if (user == null)
                    {
                        this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {Messages.Error.AppendUserNotFound}" + userName, Models.ApplicationNames.WEBREPORTS, LogErrorType.Warrning, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                        return Messages.Error.AppendUserNotFound + userName;
                    }
                    // Deletion goes through the management service by identity id rather than
                    // directly through the user manager.
                    var result = this.managementService.DeleteUserAsync(user.Id.ToString()).GetAwaiter().GetResult();
                    if (!result.Succeeded)
                    {
                        this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {Messages.Error.AppendErrorDeletingUser}" + userName + ": " + result.Message, Models.ApplicationNames.WEBREPORTS, LogErrorType.Error, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                        return Messages.Error.AppendErrorMessage + result.Message;
                    }
                }
            }
            catch (Exception ex)
            {
                this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {Messages.Error.AppendErrorDeletingUser}" + ex.Message, Models.ApplicationNames.WEBREPORTS, LogErrorType.Error, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                return Messages.Error.AppendErrorMessage + ex.Message;
            }
            return "Success";

        }

        /// <summary>
        /// Return a list of report assignments.\
        /// </summary> 
        /// <returns>A list of report assignments</returns>
        [Route("GetReportAssignments")]
        [RequireApiKeyPermission(ApiKeyPermission.ReportsManage)]
        public List<ReportAssignment> GetReportAssignments()
        {
            try
            {
                // Passes true to the service and copies each assignment into a new
                // ReportAssignment holding only the listed fields.
                var assignments = availableReports.GetAllReportsAssignments(true).ToList();
                var result = new List<ReportAssignment>();
                foreach (var assignment in assignments)
                {
                    result.Add(new ReportAssignment
                    {
                        Id = assignment.Id,
                        Name = assignment.Name,
                        Role = assignment.Role,
                        Category = assignment.Category,
                        ConnectionName = assignment.ConnectionName,
                        Type = assignment.Type,
                        Description = assignment.Description,
                        ViewId = assignment.ViewId,
                    });
                }
                this.logger.LogApplication($"API Service | {SystemMessages.ReturningReportAssignments}", Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                return result;
            }
            catch (Exception ex)
            {
                this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {Messages.Error.AppendErrorReturningReportAssignment}" + ex.Message, Models.ApplicationNames.WEBREPORTS, LogErrorType.Error, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                // On an exception an empty list is returned after logging.
                return new List<ReportAssignment>();
            }
        }

        /// <summary>
        /// Deletes report assignments.
        /// </summary>
        /// <param name="ReportAssignmentIDs">List of report assignment IDs</param>
        /// <returns>Success or a failure message</returns>
        [Route("DeleteReportAssignments")]
        [RequireApiKeyPermission(ApiKeyPermission.ReportsManage)]
        public string DeleteReportAssignments(List<int> ReportAssignmentIDs)
        {
            try
            {
                // All ids go to the service in one call, so a single result covers the whole
                // batch.
                var result = availableReports.DeleteReportsAssignments(ReportAssignmentIDs.ToArray()).GetAwaiter().GetResult();
                if (!result.Succeeded)
                {
                    this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {Messages.Error.AppendErrorDeletingReportAssignments}" + result.Message, Models.ApplicationNames.WEBREPORTS, LogErrorType.Error, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                    return Messages.Error.AppendErrorMessage + result.Message;
                }
                this.logger.LogApplication($"API Service | {SystemMessages.DeletedReportAssignments}", Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                return "Success";
            }
            catch (Exception ex)
            {
                this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {Messages.Error.AppendErrorDeletingReportAssignments}" + ex.Message, Models.ApplicationNames.WEBREPORTS, LogErrorType.Error, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                return "Error";
            }
        }

        /// <summary>
        /// Adds new report assignments.
        /// </summary>
        /// <param name="newReportAssignments">List of report assignment IDs to add</param>
        /// <returns>Success or a failure message</returns>
        [Route("AddReportAssignments")]
        [RequireApiKeyPermission(ApiKeyPermission.ReportsManage)]
        public string AddReportAssignments(List<NewReportAssignment> newReportAssignments)
        {
            try
            {
                foreach (var item in newReportAssignments)
                {

                    // Unlike PublishReport, names are split without dropping empty entries and are
                    // not trimmed, so "Sales, Ops" looks up " Ops" with its leading space.
                    string[] conProfiles = item.Connections.Split(",", StringSplitOptions.None);
                    string[] roles = item.Roles.Split(",", StringSplitOptions.None);
                    var connections = "";
                    foreach (var connection in conProfiles)
                    {
                        var conProfile = dbContext.ConnectionProfiles.AsQueryable().Where(a => a.ProfileName == connection).FirstOrDefault();
                        // Ids are comma-joined, then split with empty entries dropped below, which
                        // removes the trailing comma.
                        connections += conProfile.ConnectionProfileId + ",";
                    }
                    var aspRoles = "";
                    foreach (var role in roles)
                    {
                        var roleFromDatabase = dbContext.Roles.AsQueryable().Where(a => a.Name == role).FirstOrDefault();
                        aspRoles += roleFromDatabase.Id + ",";
                    }

                    // Types are split the same way as in PublishReport; Expiration, Category and
                    // Description pass through unchanged.
                    var reportItem = new ReportItem
                    {
                        Name = item.Name,
                        Connections = connections.Split(',', StringSplitOptions.RemoveEmptyEntries),
                        Roles = aspRoles.Split(',', StringSplitOptions.RemoveEmptyEntries),
                        Types = item.Types.Split(',', StringSplitOptions.RemoveEmptyEntries),
                        Expiration = item.Expiration,
                        Category = item.Category,
                        Description = item.Description,
                    };
                    // The first failed assignment returns an error message; items assigned before
                    // it stay assigned.
                    var result = availableReports.AddReportAssignment(reportItem).GetAwaiter().GetResult();
                    if (!result.Succeeded)
                    {
                        this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | Error adding New Report Assignment: " + reportItem.Name, Models.ApplicationNames.WEBREPORTS, LogErrorType.Error, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                        return Messages.Error.AppendErrorAddingReportAssignment + result.Message;
                    }
                    else
                    {
                        this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {SystemMessages.ADDINGREPORTASSIGNMENT}: " + reportItem.Name, Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                    }
                }
                return "Success";
            }
            catch (Exception ex)
            {

                this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {Messages.Error.AppendErrorAddingReportAssignment}" + ex.Message, Models.ApplicationNames.WEBREPORTS, LogErrorType.Error, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                return ex.Message;
            }

        }

        /// <summary>
        /// Updates an report assignment.
        /// </summary>
        /// <param name="updateReportAssignments">List of updated report assignments</param>
        /// <returns>Success or a failure message</returns>
        [Route("UpdateReportAssignment")]
        [RequireApiKeyPermission(ApiKeyPermission.ReportsManage)]
        public string UpdateReportAssignment(List<UpdateReportAssignment> updateReportAssignments)
        {
            try
            {
                foreach (var reportAssignment in updateReportAssignments)
                {
                    try
                    {
                        // Only the category and description of the report with this name are
                        // written; a name with no report changes nothing.
                        var report = dbContext.Reports.FirstOrDefault(r => r.Name == reportAssignment.Name);
                        if (report != null)
                        {
                            report.Category = reportAssignment.Category;
                            report.Description = reportAssignment.Description;
                            dbContext.SaveChanges();
                        }
                        // The update is logged for every item, including when no report matched
                        // the name.
                        this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {SystemMessages.UPDATEDREPORT}: " + reportAssignment.Name, Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                    }
                    catch (Exception ex)
                    {
                        // A failure on one item is logged and the loop continues, so the outer
                        // catch only sees errors outside the per-item block.
                        this.logger.LogError(ex, "Error: |" + $"{Models.ApplicationNames.APIWEBREPORTCONTROLLER}" + "| : " + ex.Message);
                    }
                }
                return "Success";
            }
            catch (Exception ex)
            {
                this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {Messages.Error.AppendErrorUpdatingReportAssignments}" + ex.Message, Models.ApplicationNames.WEBREPORTS, LogErrorType.Error, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                return ex.Message;
            }
        }

        /// <summary>
        /// Removes a report from the database.
        /// </summary>
        /// <param name="reports">List of reports to remove</param>
        /// <returns>Success or a failure message</returns>
        [Route("DeleteReports")]
        [RequireApiKeyPermission(ApiKeyPermission.ReportsManage)]
        public string DeleteReports(List<string> reports)
        {
            foreach (var delReport in reports)
            {
                try
                {

                    // Dependent rows are removed first: stored results linked through the report's
                    // ViewId and the view-role links, then the report itself, all saved in one
                    // SaveChanges.
                    var report = dbContext.Reports.FirstOrDefault(r => r.Name == delReport);
                    if (report != null)
                    {
                        var dataStorages = dbContext.DataStorages.AsQueryable().Where(d => d.ReportViewId == report.ViewId).ToList();
                        if (dataStorages.Any())
                            dbContext.DataStorages.RemoveRange(dataStorages);
                        var viewRoles = dbContext.AspNetViewRoles.AsQueryable().Where(d => d.ViewId == report.ViewId).ToList();
                        if (viewRoles.Any())
                            dbContext.AspNetViewRoles.RemoveRange(viewRoles);
                        // The cached parameter list stored under this report's name is evicted if
                        // present, so it is not served for a report that no longer exists.
                        var key = Services.WebReportsKeys.Cache.PARAMTERS + report.Name;
                        if (cache.Get(key) is List<Parameter> existParameters)
                            cache.Remove(key);

                        dbContext.Reports.Remove(report);
                        dbContext.SaveChanges();
                        this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {SystemMessages.DELETINGREPORT}:" + delReport, Models.ApplicationNames.WEBREPORTS, null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                    }
                }
                catch (Exception ex)
                {
                    // Per-report errors are logged and the loop continues; Success is returned
                    // regardless, and unknown names are skipped without a log entry.
                    this.logger.LogApplication($"{Models.ApplicationNames.APIWEBREPORTCONTROLLER} | {Messages.Error.AppendErrorDeletingReports}" + ex.Message, Models.ApplicationNames.WEBREPORTS, LogErrorType.Error, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                }
            }
            return "Success";
        }
        #endregion
    }
}
