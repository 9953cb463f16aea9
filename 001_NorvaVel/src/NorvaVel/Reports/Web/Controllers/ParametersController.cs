/*
 * Serves the parameter step of running a report: it checks whether a user may launch a report,
 * renders the parameter form, answers the form's requests to enable dependent fields and fill
 * dynamic lists, and then runs the report. A run either happens in memory and returns a redirect
 * URL (Execute), or is handed to a background task queue (Submit, Download, DownloadNoRole). The
 * launch actions follow the same order: DiscoverReportFromQuery resolves the report, reserved
 * words in posted values are expanded, ValidateSQLInjection screens the expanded values, and
 * parametersService.UpdateParametersValues merges them into the report's parameters. The URL API
 * actions read a JSON ApiQuery from TempData["ApiQueryData"] and call the launch actions as plain
 * methods. Queued work resolves its services from the scope the queue supplies and notifies a
 * per-user SignalR group when it finishes.
 */
#nullable enable
using NorvaVel.Reports.Core;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Views;
using NorvaVel.Reports.Core.System;
using NorvaVel.Reports.Web.Attributes;
using NorvaVel.Reports.Web.Controllers.Base;
using NorvaVel.Reports.Web.Extensions;
using NorvaVel.Reports.Web.Models;
using NorvaVel.Reports.Web.Validators;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using BraneNo.Hubs;
using FluentValidation.AspNetCore;
using DevExpress.AspNetCore.Reporting;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog.Extensions.Logging;
using System.Data;
using System.Security.Claims;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NorvaVel.Reports.Web.Controllers
{

    /// <summary>
    /// The class-level Authorize demands an authenticated user on every action; Submit and
    /// SubmitUrlAPI add a role requirement on top of it.
    /// </summary>
    [Authorize]
    public class ParametersController : BaseController
    {

        private readonly ILogger<ParametersController> logger;
        /// <summary>
        /// Loads report parameter definitions, resolves the connection of dynamic queries, merges
        /// posted values and runs dynamic list queries.
        /// </summary>
        private readonly IParametersService parametersService;
        /// <summary>
        /// Resolves reports and assignments for the current user and supplies a report's default
        /// output type; several checks treat an exception from it as a denial.
        /// </summary>
        private readonly IAvailableReports availableReports;
        /// <summary>
        /// Used through extension methods to test whether the caller is a global admin or a role
        /// admin, which decides whether queued saves carry the report's role id.
        /// </summary>
        private readonly IHttpContextAccessor httpContext;
        /// <summary>
        /// Used by Execute to save an in-memory run; the queued work items resolve their own
        /// instance from the queue's scope.
        /// </summary>
        private readonly IDataStoragesService dataStoragesService;
        /// <summary>
        /// Created with the purpose string from the vault service; with ASP.NET Core data
        /// protection, only a protector created with the same purpose can unprotect its payloads.
        /// </summary>
        private readonly IDataProtector dataProtector;
        /// <summary>
        /// Used by VariableFilterCheck to load a view with its parameters and its variable filters.
        /// </summary>
        private readonly IView viewService;
        /// <summary>
        /// Runs the SQL text of EnabledByExpression and of dynamic Value defaults while the
        /// parameter form is being built.
        /// </summary>
        private readonly IQueryService queryService;

        /// <summary>
        /// The key vault service and the data protection provider are used only to build the
        /// protector; neither is kept as a field.
        /// </summary>
        public ParametersController(
            ILogger<ParametersController> logger,
            IParametersService parametersService,
            IHttpContextAccessor httpContext,
            IDataStoragesService dataStoragesService,
            IDataProtectionProvider provider,
            IKeyVaultService vaultService,
            IAvailableReports availableReports,
            IView viewService,
            IQueryService queryService)
        {
            this.logger = logger;
            this.parametersService = parametersService;
            this.availableReports = availableReports;
            this.httpContext = httpContext;
            this.dataStoragesService = dataStoragesService;
            this.viewService = viewService;
            this.queryService = queryService;
            // The purpose comes from vaultService.KeyControllers, so changing that value makes
            // payloads protected under the old purpose unreadable.
            dataProtector = provider.CreateProtector(vaultService.KeyControllers);
        }

        /// <summary>
        /// Pre-flight check for a launch, answered as JSON: 401 when the caller has no
        /// NameIdentifier claim, 400 for an incomplete query or an unknown action, 403 when the
        /// role or the report lookup denies it, 500 on any other error, and {permitted = true} when
        /// the report resolves.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> CheckLaunchPermission(ReportItem? reportQuery, string launchAction)
        {
            // The user id is taken from the claims, never from the posted form.
            var userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            if (string.IsNullOrWhiteSpace(userId))
            {
                return Unauthorized();
            }

            // launchAction is compared case-sensitively, so "Execute", "Download" and "Queue" pass
            // while "execute" gets the 400 response.
            if (!ModelState.IsValid ||
                reportQuery == null ||
                string.IsNullOrWhiteSpace(reportQuery?.Name) ||
                string.IsNullOrWhiteSpace(reportQuery?.ViewId) ||
                string.IsNullOrWhiteSpace(reportQuery?.ConnectionId) ||
                (launchAction != "Execute" && launchAction != "Download" && launchAction != "Queue"))
            {
                return BadRequest(new { errorCode = "InvalidReportLaunch", errorMessage = "Unable to start the report. Select a report and try again." });
            }

            // Only the listed fields are copied into a fresh item and UserId is stamped from the
            // claims, so a posted UserId has no effect on the lookup.
            var query = new ReportItem
            {
                Name = reportQuery!.Name,
                ViewId = reportQuery.ViewId,
                ConnectionId = reportQuery.ConnectionId,
                RoleId = reportQuery.RoleId,
                Type = reportQuery.Type,
                UserId = userId
            };

            try
            {
                // Download ignores the posted Type and uses "Finished Report", the same type the
                // Download action sets before it resolves the report.
                if (launchAction == "Download")
                {
                    query.Type = "Finished Report";
                }
                else if (launchAction == "Queue")
                {
                    // Queueing needs one of the three roles that Submit's Authorize attribute
                    // lists, so this check predicts what that action will allow.
                    if (!User!.IsInRole("Admin") && !User!.IsInRole("RoleAdmin") && !User!.IsInRole("Queue"))
                    {
                        return StatusCode(StatusCodes.Status403Forbidden, new { errorCode = "ReportPermissionDenied", errorMessage = "You do not have permission to run this report with the selected connection and output type. Check your report assignments." });
                    }

                    // The posted Type is replaced by the report's default type for this query,
                    // mirroring Submit; an empty result means there is no usable assignment and is
                    // answered with 403.
                    query.Type = availableReports.GetDefaultReportType(query);
                    if (string.IsNullOrWhiteSpace(query.Type))
                    {
                        return StatusCode(StatusCodes.Status403Forbidden, new { errorCode = "ReportPermissionDenied", errorMessage = "You do not have permission to run this report with the selected connection and output type. Check your report assignments." });
                    }
                }
                else if (query.Type != "Detail Grid" &&
                         query.Type != "Summary Grid" &&
                         query.Type != "Finished Report" &&
                         query.Type != "Visualize")
                {
                    // Reached on the Execute path when the posted Type is not one of the four
                    // output types accepted here.
                    return BadRequest(new { errorCode = "InvalidReportLaunch", errorMessage = "Unable to start the report. Select an output type and try again." });
                }

                // The resolved report is discarded; the call only has to complete without throwing
                // for the launch to count as permitted.
                _ = await availableReports.GetReportAsync(query).ConfigureAwait(false);
                return Ok(new { permitted = true });
            }
            catch (ArgumentNullException ex) when (ex.ParamName == "You do not have rights to execute report")
            {
                // Reached only when GetReportAsync throws an ArgumentNullException whose ParamName
                // is exactly the rights message; the filter maps that case to 403, and every other
                // exception falls through to the general handler below.
                return StatusCode(StatusCodes.Status403Forbidden, new { errorCode = "ReportPermissionDenied", errorMessage = "You do not have permission to run this report with the selected connection and output type. Check your report assignments." });
            }
            catch (Exception ex)
            {
                // query is built before the try block, so its ViewId can be logged here.
                logger.LogError(ex, "Unable to check Available Reports launch permission for user {UserId}, report {ViewId}.", userId, query.ViewId);
                return StatusCode(StatusCodes.Status500InternalServerError, new { errorCode = "ReportPermissionCheckFailed", errorMessage = "Unable to check report permissions. Please try again." });
            }
        }

        /// <summary>
        /// Entry for the download dialog: it records in TempData how the download should proceed
        /// and then builds the same parameter form as GetParameters.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> GetParametersForDownloads(string reportName, string conID = "")

        {
            // In ASP.NET Core, reading a TempData entry marks it for removal at the end of the
            // request unless it is kept.
            string? TemData = TempData["ApiQueryData"] as string;
            ApiQuery reportdata = new ApiQuery();
            if (TemData != null)
            {
                reportdata = JsonSerializer.Deserialize<ApiQuery>(TemData);

                if (string.IsNullOrEmpty(reportdata.ExportType))
                {
                    // Set when there is no API query, or when the API query names no export type.
                    TempData["DownloadExecution"] = true;
                }
                else
                {

                    // Stored so that Download and DownloadNoRole can fall back to it when the
                    // request posts no downloadType.
                    TempData["ExportType"] = reportdata.ExportType;
                }
            }
            else
            {
                TempData["DownloadExecution"] = true;
            }
            // GetParameters reads TempData["ApiQueryData"] again in the same request, which it can
            // still do at this point.
            var result = await GetParameters(reportName, conID).ConfigureAwait(false);
            return result;
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> GetParameters(string reportName, string conID = "")
        {
            // Stays empty when loading the definitions throws, so the form then renders with no
            // fields.
            List<Parameter> model = new List<Parameter>();
            string? TemData = TempData["ApiQueryData"] as string;
            // The API query supplies ExportType to the @WRExportType substitution below; without
            // TempData data its ExportType stays empty.
            ApiQuery reportdata = new ApiQuery();
            if (TemData != null)
            {
                reportdata = JsonSerializer.Deserialize<ApiQuery>(TemData);
            }
            try
            {
                var result = await parametersService.GetParameters(reportName, conID).ConfigureAwait(false);
                model = result.ToList();

                // Fields appear on the form in ascending Order.
                model = model.OrderBy(p => p.Order).ToList();
                string connectionProfileName = GetParameter<string>("connectionId");
                foreach (var parameter in model)
                {
                    if (!string.IsNullOrEmpty(parameter.EnabledByExpression))
                    {
                        // The enable expression is SQL sent to the report's connection, and the
                        // first cell of the first row decides the state.
                        var enableExpression = queryService.SendQuery(conID, parameter.EnabledByExpression, false, null, "Dynamic query for the parameter: " + parameter.CleanName() + ". ");
                        if (enableExpression != null && enableExpression.Rows.Count > 0)
                        {
                            var enabledValue = enableExpression.Rows[0].ItemArray[0].ToString().Trim();
                            // A numeric cell means enabled when it is non-zero, so "0" disables
                            // and "2.5" enables; other text goes through Convert.ToBoolean, where
                            // "True" or "false" parse and anything else, including an empty cell,
                            // throws a FormatException that stops the loop at the outer catch.
                            var enabled = decimal.TryParse(enabledValue, out var numericValue) ? numericValue != 0 : Convert.ToBoolean(enabledValue);
                            parameter.Enabled = enabled;
                        }
                    }
                    // A parameter that depends on another starts disabled even if its expression
                    // enabled it; ByParameterCheck or VariableFilterCheck later report its state.
                    if (!string.IsNullOrEmpty(parameter.ByParameter))
                    {
                        parameter.Enabled = false;
                    }

                    // Only Value parameters flagged as dynamic get a queried default; the other
                    // types keep their stored DefaultValue.
                    if (parameter.Type == "Value" & parameter.Dynamic)
                    {
                        // The resolver may send the query to another connection; it returns the
                        // query text, the connection id to use and, when the text held a
                        // connection marker, that profile's name.
                        var resolvedConnection = parametersService.ResolveDynamicQueryConnection(conID, parameter.DynamicQuery);
                        var Query = resolvedConnection.Query;
                        // Built without a host URL, and with a connection profile name only when
                        // the dynamic query named its own connection.
                        ReservedWords RWords = new ReservedWords(connectionProfileName: resolvedConnection.HasConnectionMarker ? resolvedConnection.ConnectionProfileName : null, reportName: reportName);
                        // Each reserved-word pattern is applied in list order, case-insensitively.
                        for (int i = 0; i <= RWords.ReservedWordsList.Count - 1; i++)
                        {
                            // A failed Regex.Match returns Match.Empty, so the loop runs while the
                            // pattern still matches; it ends only when NonRangeReservedWords
                            // removes the matched text from the query.
                            while (new Regex(RWords.ReservedWordsList[i], RegexOptions.IgnoreCase).Match(Query) is Match match && match != Match.Empty)
                            {
                                Query = ReservedWords.NonRangeReservedWords(RWords.ReservedWordsList[i], match.Value, parameter, Query, false, "", "");
                            }
                        }

                        // The query runs on the resolved connection, which can differ from the
                        // conID that the enable expression used.
                        var result2 = this.queryService.SendQuery(
                            resolvedConnection.ConnectionId,
                            Query,
                            false,
                            null,
                            "Dynamic query for the parameter: " + parameter.CleanName() + ". ");
                        if (result2 != null && result2.Rows.Count > 0)
                        {
                            // The first cell of the first row becomes the default; an empty result
                            // keeps the stored default.
                            parameter.DefaultValue = result2.Rows[0].ItemArray[0].ToString();

                        }
                    }
                    // The placeholder is replaced only when it is the whole default value, not
                    // when it appears inside longer text.
                    if (parameter.DefaultValue == "@WRExportType")
                    {
                        if (string.IsNullOrEmpty(reportdata.ExportType))
                        {
                            // Without an API export type, the first entry of the parameter's value
                            // list becomes the default; an empty list leaves the placeholder in
                            // place.
                            if (parameter.ValueList.Count > 0)
                            {
                                parameter.DefaultValue = parameter.ValueList[0].Value;
                            }
                        }
                        else
                        {
                            // Dots are removed from the API's export type, so ".xlsx" becomes
                            // "xlsx".
                            parameter.DefaultValue = reportdata.ExportType.Replace(".", "");
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // The error is logged and the form still renders; the caller gets no error status.
                logger.LogApplication(ex, "Error : ParametersController | " + ex.Message, new LogAction
                {
                    ApplicationType = "WebReports",
                    UserId = User?.FindFirstValue(ClaimTypes.NameIdentifier),
                    ErrorType = "Error"
                }
                );
            }

            return PartialView("ParametersInitializer", model);
        }


        /// <summary>
        /// Answers whether a report has at least one enabled parameter, so the caller can skip the
        /// parameter form.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> HasParameters(string reportName, string conID = "")
        {

            try
            {
                // Only parameters the service counts as enabled are counted here.
                var params2 = await parametersService.GetParametersEnabled(reportName, conID).ConfigureAwait(false);
                return Ok(params2.ToList().Count > 0);
            }
            catch (Exception ex)
            {
                // Any failure is logged as Info and answered with false, so a broken definition
                // looks the same as a report with no parameters; a non-numeric conID is logged as
                // connection 0.
                logger.LogApplication(ex, "ParametersController | No Parameters Detected for report: " + reportName, new LogAction
                {
                    ApplicationType = "WebReports",
                    UserId = User?.FindFirstValue(ClaimTypes.NameIdentifier),
                    ErrorType = "Info",
                    ConnectionProfileID = int.TryParse(conID, out var connectionProfileId) ? connectionProfileId : 0,
                    ErrorId = 258
                }
                );
                return Ok(false);
            }

        }

        /// <summary>
        /// GET entry for URL API queue requests, limited to the same roles as Submit. Submit is
        /// called as a plain method, so its own attributes, the antiforgery check among them, do
        /// not run for this call.
        /// </summary>
        [HttpGet]
        [Authorize(Roles = "Admin,RoleAdmin,Queue")]
        public async Task<IActionResult> SubmitUrlAPI([FromServices] ITaskQueueFactory taskQueueFactory,
        [FromServices] ReportQueryValidator validator)
        {
            string? TemData = TempData["ApiQueryData"] as string;
            ApiQuery reportdata;
            if (TemData != null)
            {
                reportdata = JsonSerializer.Deserialize<ApiQuery>(TemData);
            }
            else
            {
                // With no API query in TempData there is nothing to run.
                return BadRequest();
            }
            // The item is built without an assignment id, so DiscoverReportFromQuery resolves it
            // through the validator and the report lookup like a posted form.
            ReportItem reportQuery = new ReportItem
            {
                Name = reportdata.Report,
                ConnectionId = reportdata.ConnectionId,
                ViewId = reportdata.ViewId,
                Type = reportdata.Type
            };
            await Submit(taskQueueFactory, validator, reportdata.ViewParameters, reportQuery);
            // The redirect to the Completed page is returned once Submit's call has come back.
            return RedirectToAction("Completed", "Reports");
        }

        /// <summary>
        /// Queues a report run for the caller. The report type is set to the user's default, the
        /// report is resolved, reserved words are expanded, values are screened and merged, and a
        /// work item is queued that saves the result and notifies the user's SignalR group. The
        /// response is 202 before the work item has finished.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "Admin,RoleAdmin,Queue")]
        public async Task<IActionResult> Submit([FromServices] ITaskQueueFactory taskQueueFactory,
            [FromServices] ReportQueryValidator validator,
            ParameterViewModel[] viewParameters,
            ReportItem reportQuery)
        {

            string userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            reportQuery.UserId = userId;
            // The posted Type is replaced by the report's default type, as CheckLaunchPermission
            // does for "Queue".
            reportQuery.Type = availableReports.GetDefaultReportType(reportQuery);
            // Throws ArgumentException for an invalid query or a failed lookup; it is not caught
            // in this action.
            var report = DiscoverReportFromQuery(validator, reportQuery);

            // Reserved words in each posted value are expanded before screening, so the screen
            // checks the values that will be used.
            foreach (var v in viewParameters)
            {
                if (v.Value != null)
                {
                    // The substitution context is this request's scheme and host plus the resolved
                    // report's connection and name; it is rebuilt for each non-null value.
                    ReservedWords RWords = new ReservedWords($"{HttpContext.Request.Scheme}://{HttpContext.Request.Host}",
                                                             connectionProfileName: report.ConnectionName,
                                                             reportName: report.Name);

                    for (int i = 0; i < RWords.ReservedWordsList.Count; i++)
                    {
                        while (new Regex(RWords.ReservedWordsList[i], RegexOptions.IgnoreCase).Match(v.Value) is Match match && match != Match.Empty)
                        {
                            // A blank Parameter is passed because only the value text is being
                            // rewritten here.
                            v.Value = ReservedWords.NonRangeReservedWords(RWords.ReservedWordsList[i], match.Value, new Parameter(), v.Value, false, "", "");
                        }
                    }
                }
            }

            // The first flagged value rejects the whole request before anything is queued.
            if (ValidateSQLInjection(viewParameters, report.Name, userId))
            {
                return BadRequest("One of parameters contains forbidden value or statement!");
            }
            // The merged parameter list is captured by the work item below, so later changes to
            // viewParameters do not reach the queued run.
            var parametersValues = parametersService.UpdateParametersValues(report.Name, viewParameters);

            // this checks global admin and RoleAdmin
            bool isAdminOrRoleAdmin = httpContext.IsAdmin() || httpContext.IsRoleAdmin();
            // Group to e.g. inform them when the report is complete.
            string signalRGroup = GetUserSignalRGroup();

            // Submit, Download and DownloadNoRole all queue on this named queue.
            var taskQueue = taskQueueFactory.GetTaskQueue("QueueDownloadTaskQueue");

            // Process on another thread.
            var queueMetadata = this.CreateQueueMetadata(report, userId, "Queue");
            // The user id, admin flag, SignalR group and merged values are computed before this
            // call because the work item may run after the request ends, when User and HttpContext
            // no longer hold this caller's data.
            await taskQueue.QueueAsync(async (ct, scope) =>
            {
                try
                {
                    // Services come from the scope the queue passes in, not from the controller,
                    // whose request-scoped services belong to the finished request.
                    var userManager = scope.ServiceProvider.GetRequiredService<UserManager<IdentityUser>>();
                    var dataStoragesService = scope.ServiceProvider.GetRequiredService<IDataStoragesService>();
                    var signalR = scope.ServiceProvider.GetRequiredService<IHubContext<ReportCompletedHub, IReportCompletedHub>>();
                    var logger = scope.ServiceProvider.GetRequiredService<ILogger<ParametersController>>();
                    // The user is looked up only to put a user name in the log lines; a null
                    // result leaves the name blank.
                    var user = await userManager.FindByIdAsync(userId!);

                    logger.LogApplication("ParametersController | Executing Queued Report: " + report.Name, "Executions",
                        errorType: null,
                        userId: userId,
                        connID: 0,
                        viewId: report.Name,
                        errorId: (int)ErrorCodes.EInLogger.QueuedReportExecuted);

                    // The report's role id is passed to Save only when the caller is an admin or
                    // role admin and the resolved report has one; in every other case the result
                    // is saved for the user alone.
                    if (isAdminOrRoleAdmin && !string.IsNullOrEmpty(report.RoleId))
                    {
                        // need to log type Role
                        logger.LogApplication(
                            $"{nameof(ParametersController)} | Queue for Role Initiated for Role:{report.Role} Connection: {report.ConnectionName} " +
                           $"View:{report.Name} Initiated by:{user?.UserName}.",
                            "Executions",
                            "Info",
                            userId,
                            connID: 0,
                            viewId: null,
                            errorId: (int)ErrorCodes.EInLogger.QueueRoleInitiated);
                        // Whatever Save returns is stored on the shared metadata as the item's
                        // result.
                        queueMetadata.SetResultDataBytes(dataStoragesService.Save(report.Name, report.Id, parametersValues, userId, report.RoleId));
                    }
                    else
                    {
                        logger.LogApplication(
                           $"{nameof(ParametersController)} | Queue for user Initiated by:{user?.UserName} " +
                          $"Connection: {report.ConnectionName} View:{report.Name}.",
                           "Executions",
                           "Info",
                           userId,
                           0,
                           null,
                           (int)ErrorCodes.EInLogger.QueueUserInitiated);

                        queueMetadata.SetResultDataBytes(dataStoragesService.Save(report.Name, report.Id, parametersValues, userId, null));
                    }

                    // notify hub they are completed.
                    await signalR.Clients
                    .Group(signalRGroup)
                    .CompletedAsync("Report : " + report.Name +
                        " finished executing. \nPlease check Completed page to see report results.");
                }
                catch (Exception ex)
                {
                    // On failure the metadata is marked failed and the error is logged; no
                    // completion message is sent to the group.
                    queueMetadata.MarkExecutionFailed();
                    var logger = scope.ServiceProvider.GetRequiredService<ILogger<ParametersController>>();
                    logger.LogApplication(ex, "Error : ParametersController | " + ex.Message, new LogAction
                    {
                        ApplicationType = "WebReports",
                        UserId = userId,
                        ErrorType = "Error"
                    }
                    );
                }
            }, queueMetadata);

            // 202 tells the client the run was queued, not that it finished.
            return Accepted();
        }

        /// <summary>
        /// GET entry for URL API downloads. It rebuilds the item with the API's assignment id and
        /// calls DownloadNoRole with a null validator; the call only works when that item takes the
        /// UrlAPIcall branch of DiscoverReportFromQuery, because the other branch calls
        /// validator.Validate.
        /// </summary>
        [HttpGet]
        public IActionResult DownloadUrlAPI([FromServices] IServiceScopeFactory serviceScopeFactory)
        {
            string? TemData = TempData["ApiQueryData"] as string;
            if (TemData != null)
            {
                ApiQuery reportdata = JsonSerializer.Deserialize<ApiQuery>(TemData);
                // In the UrlAPIcall branch AssignmentId goes through int.Parse, so a null or
                // non-numeric id throws there.
                ReportItem reportQuery = new ReportItem(reportdata.AssignmentId);
                reportQuery.Name = reportdata.Report;
                reportQuery.ConnectionId = reportdata.ConnectionId;
                reportQuery.ViewId = reportdata.ViewId;
                reportQuery.Type = reportdata.Type;
                // The API's ExportType becomes downloadType, so the TempData fallback in
                // DownloadNoRole is not needed on this path.
                DownloadNoRole(serviceScopeFactory, null, reportdata.ViewParameters, reportQuery, reportdata.ExportType, true);
                return RedirectToAction("Completed", "Reports");
            }
            else
            {
                // With no API query in TempData there is nothing to download.
                return BadRequest();
            }

        }
        /// <summary>
        /// Validates whether one of the parameter values contains forbidden SQL statements
        /// </summary>
        /// <param name="viewParameters"></param>
        /// <returns>
        /// true if one of the values contains forbidden keywords. 
        /// false if there no forbidden keywords found
        /// </returns>
        private bool ValidateSQLInjection(ParameterViewModel[] viewParameters, string reportName, string userId)
        {
            // With no parameters there is nothing to screen, so the request is allowed.
            if (viewParameters == null || !viewParameters.Any())
            {
                return false;
            }

            foreach (var parameter in viewParameters)
            {
                // The extension returns a flag and a message; the checks below run only for values
                // it flagged.
                var foundSQLInjection = parameter.Value.SQLInjectionDetected();
                if (foundSQLInjection.found)
                {
                    // A flagged value that is exactly one of these reserved words is let through;
                    // ToUpper makes the comparison case-insensitive, so "@wrExportType" passes
                    // while "@WRExportType;" does not.
                    if (parameter.Value.ToString().ToUpper() == "@WREXPORTTYPE")
                    {
                        continue;
                    }
                    if (parameter.Value.ToString().ToUpper() == "@WRHOSTNAME")
                    {
                        continue;
                    }
                    if (parameter.Value.ToString().ToUpper() == "@WRCONNECTIONPROFILE")
                    {
                        continue;
                    }
                    if (parameter.Value.ToString().ToUpper() == "@WRREPORTNAME")
                    {
                        continue;
                    }
                    // For a dynamic default the posted value must equal the stored default of the
                    // matching dynamic-default parameter, matched by ClientId or, for URL API
                    // values, by name ignoring case; when no parameter matches, the stored value
                    // is null and the comparison fails.
                    if (parameter.IsDynamicDefault)
                    {
                        // The report's stored dynamic default, not the posted one, is what the value may equal.
                        var name = parametersService.GetParameters(reportName).GetAwaiter().GetResult()?
                            .FirstOrDefault(p => p.DynamicDefaultValue && (p.ClientId() == parameter.ClientId || (parameter.IsAPIURL && p.Name.Equals(parameter.Name, StringComparison.InvariantCultureIgnoreCase))))?.DefaultValue;
                        // The comparison is exact and case-sensitive, so any edit to the flagged
                        // default text rejects the request.
                        var name2 = parameter.Value.ToString();
                        if (name != name2)
                        {
                            logger.LogApplication(
                                $"{nameof(ManagementController)} | SQL Injection detected: Report: {reportName}, Parameter: {parameter.Name}, {foundSQLInjection.Message}",
                                "WebReports",
                                null,
                                User?.FindFirstValue(ClaimTypes.NameIdentifier),
                                connID: 0,
                                viewId: null,
                                errorId: (int)ErrorCodes.EInLogger.ReportSQLInjectionDetected);
                            // The scan stops at the first rejected parameter, which is the only
                            // one logged.
                            return true;
                        }
                        else
                        {
                            continue;
                        }
                    }
                    else
                    {
                        logger.LogApplication(
                            $"{nameof(ParametersController)} | SQL Injection detected: Report: {reportName}, Parameter: {parameter.Name}, {foundSQLInjection.Message}",
                            "WebReports",
                            null,
                            User?.FindFirstValue(ClaimTypes.NameIdentifier),
                            connID: 0,
                            viewId: null,
                            errorId: (int)ErrorCodes.EInLogger.ParameterSQLInjectionDetected);
                        // A flagged value with no exemption rejects the request.
                        return true;
                    }

                }
            }
            // Every parameter was either unflagged or exempt.
            return false;
        }

        /// <summary>
        /// Queues a finished-report download for the caller. Unlike Submit it has no role
        /// requirement, forces the "Finished Report" type and passes a download type to the save.
        /// The work item is a non-async lambda that blocks on the user lookup and hands the SignalR
        /// send back as a ValueTask.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Download([FromServices] ITaskQueueFactory taskQueueFactory,
            [FromServices] ReportQueryValidator validator,
            ParameterViewModel[] viewParameters,
            ReportItem reportQuery, string downloadType)
        {

            string userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            reportQuery.UserId = userId;
            // The type is forced, so a posted Type has no effect on which report version is
            // resolved.
            reportQuery.Type = "Finished Report";
            if (string.IsNullOrEmpty(downloadType))
            {
                // Falls back to the export type GetParametersForDownloads stored in TempData; it
                // stays null when neither is present.
                downloadType = TempData["ExportType"] as string;
            }
            var report = DiscoverReportFromQuery(validator, reportQuery);
            foreach (var v in viewParameters)
            {
                if (v.Value != null)
                {
                    ReservedWords RWords = new ReservedWords($"{HttpContext.Request.Scheme}://{HttpContext.Request.Host}",
                                                             connectionProfileName: report.ConnectionName,
                                                             reportName: report.Name);
                    for (int i = 0; i < RWords.ReservedWordsList.Count; i++)
                    {
                        while (new Regex(RWords.ReservedWordsList[i], RegexOptions.IgnoreCase).Match(v.Value) is Match match && match != Match.Empty)
                        {
                            v.Value = ReservedWords.NonRangeReservedWords(RWords.ReservedWordsList[i], match.Value, new Parameter(), v.Value, false, "", "");
                        }
                    }
                }
            }
            // Group to e.g. inform them when the report is complete.
            string signalRGroup = GetUserSignalRGroup();
            if (ValidateSQLInjection(viewParameters, report.Name, userId))
            {
                return BadRequest("One of parameters contains forbidden value or statement!");
            }
            var parametersValues = parametersService.UpdateParametersValues(report.Name, viewParameters);

            // Decides between the role-scoped and the user-scoped save inside the work item.
            bool isAdminOrRoleAdmin = (httpContext.IsAdmin() || httpContext.IsRoleAdmin());

            var taskQueue = taskQueueFactory.GetTaskQueue("QueueDownloadTaskQueue");

            // Process on another thread.
            var queueMetadata = this.CreateQueueMetadata(report, userId, "Download");
            // No async keyword here: each path has to return a ValueTask itself, so the catch
            // returns a completed one.
            await taskQueue.QueueAsync((ct, scope) =>
            {
                try
                {
                    var userManager = scope.ServiceProvider.GetRequiredService<UserManager<IdentityUser>>();
                    // Blocks the queue's worker until the user lookup completes.
                    var user = userManager.FindByIdAsync(userId).GetAwaiter().GetResult();
                    var dataStoragesService = scope.ServiceProvider.GetRequiredService<IDataStoragesService>();
                    var signalR = scope.ServiceProvider.GetRequiredService<IHubContext<ReportCompletedHub, IReportCompletedHub>>();
                    var logger = scope.ServiceProvider.GetRequiredService<ILogger<ParametersController>>();

                    // Logs the report name with any extension removed.
                    logger.LogApplication("ParametersController | Executing View For Download: " + Path.GetFileNameWithoutExtension(report.Name), "Executions",
                        errorType: null,
                        userId: userId,
                        connID: 0,
                        viewId: report.Id,
                        errorId: (int)ErrorCodes.EInLogger.AllActions);
                    // Same role rule as Submit: the role id is passed only for admins or role
                    // admins and only when the report carries one.
                    if (isAdminOrRoleAdmin && !String.IsNullOrEmpty(report.RoleId))
                    {
                        // need to log type Role
                        logger.LogApplication(
                            $"{nameof(ParametersController)} | Download for Role Initiated for Role:{report.Role} Connection: {report.ConnectionName} " +
                           $"View:{report.Name} Initiated by:{user?.UserName}.",
                            "Executions",
                            "Info",
                            userId,
                            connID: 0,
                            viewId: null,
                            errorId: (int)ErrorCodes.EInLogger.DownloadUserRoleInitiated);
                        // The role-scoped save receives the download type together with the role
                        // id.
                        queueMetadata.SetResultDataBytes(dataStoragesService.SaveForDownload(report.Name, report.Id, parametersValues, downloadType, userId, report.RoleId));

                    }
                    else
                    {
                        logger.LogApplication(
                           $"{nameof(ParametersController)} | Download for user Initiated by:{user?.UserName} " +
                          $"Connection: {report.ConnectionName} View:{report.Name}.",
                           "Executions",
                           "Info",
                           userId,
                           0,
                           null,
                           (int)ErrorCodes.EInLogger.DownloadUserInitiated);
                        // Without a role id the save is scoped to the user.
                        queueMetadata.SetResultDataBytes(dataStoragesService.SaveForDownload(report.Name, report.Id, parametersValues, downloadType, userId));
                    }
                    // notify hub they are completed.
                    return new ValueTask(signalR.Clients
                 .Group(signalRGroup)
                 .CompletedAsync("Report : " + report.Name +
                     " finished executing. \nPlease check Completed page to see report results."));
                }
                catch (Exception ex)
                {
                    // A failure is recorded on the metadata and logged; no completion message is
                    // sent.
                    queueMetadata.MarkExecutionFailed();
                    var logger = scope.ServiceProvider.GetRequiredService<ILogger<ParametersController>>();
                    logger.LogApplication(ex, "Error : ParametersController | " + ex.Message, new LogAction
                    {
                        ApplicationType = "WebReports",
                        UserId = userId,
                        ErrorType = "Error"
                    }
                    );
                    return ValueTask.CompletedTask;
                }
            }, queueMetadata);

            // 202 once the item is queued; the result appears on the Completed page.
            return Accepted();
        }

        /// <summary>
        /// Same download flow as Download, but the save never carries a role id and the queue
        /// factory is taken from the request's services. The action is synchronous, so it waits for
        /// QueueAsync to complete before answering.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult DownloadNoRole([FromServices] IServiceScopeFactory serviceScopeFactory,
        [FromServices] ReportQueryValidator validator,
        ParameterViewModel[] viewParameters,
        ReportItem reportQuery, string downloadType, bool NoRole)
        {

            string userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);

            reportQuery.UserId = userId;
            reportQuery.Type = "Finished Report";
            if (string.IsNullOrEmpty(downloadType))
            {
                // The same TempData fallback as in Download.
                downloadType = TempData["ExportType"] as string;
            }
            var report = DiscoverReportFromQuery(validator, reportQuery);
            foreach (var v in viewParameters)
            {
                // The null-conditional also skips null entries in the posted array, not just null
                // values.
                if (v?.Value != null)
                {
                    ReservedWords RWords = new ReservedWords($"{HttpContext.Request.Scheme}://{HttpContext.Request.Host}",
                                                             connectionProfileName: report.ConnectionName,
                                                             reportName: report.Name);
                    for (int i = 0; i < RWords.ReservedWordsList.Count; i++)
                    {
                        while (new Regex(RWords.ReservedWordsList[i], RegexOptions.IgnoreCase).Match(v.Value) is Match match && match != Match.Empty)
                        {
                            v.Value = ReservedWords.NonRangeReservedWords(RWords.ReservedWordsList[i], match.Value, new Parameter(), v.Value, false, "", "");
                        }
                    }
                }
            }
            // Group to e.g. inform them when the report is complete.
            string signalRGroup = GetUserSignalRGroup();
            if (ValidateSQLInjection(viewParameters, report.Name, userId))
            {
                return BadRequest("One of parameters contains forbidden value or statement!");
            }
            var parametersValues = parametersService.UpdateParametersValues(report.Name, viewParameters);

            // Resolved here because the factory is not an action parameter, which lets
            // DownloadUrlAPI call this method with only a scope factory.
            var taskQueueFactory = HttpContext.RequestServices.GetRequiredService<ITaskQueueFactory>();
            var taskQueue = taskQueueFactory.GetTaskQueue("QueueDownloadTaskQueue");

            // Locals hold the values the work item captures, computed while the request is still
            // active.
            var reportLocal = report;
            var userIdLocal = userId;
            var downloadTypeLocal = downloadType;
            var signalRGroupLocal = signalRGroup;
            var parametersValuesLocal = parametersValues;
            // The metadata is shared with the work item, which sets its result or marks it failed.
            var queueMetadata = this.CreateQueueMetadata(reportLocal, userIdLocal, "Download");

            // QueueAsync is awaited synchronously because this action does not return a Task.
            taskQueue.QueueAsync(async (ct, scope) =>
            {
                try
                {
                    var dataStoragesService = scope.ServiceProvider.GetRequiredService<IDataStoragesService>();
                    var signalR = scope.ServiceProvider.GetRequiredService<IHubContext<ReportCompletedHub, IReportCompletedHub>>();

                    // Logs through the controller's logger field rather than one resolved from the
                    // queue's scope.
                    logger.LogApplication("ParametersController | Executing View For Download: " + Path.GetFileNameWithoutExtension(reportLocal.Name), "Executions",
                        errorType: null,
                        userId: userIdLocal,
                        connID: 0,
                        viewId: reportLocal.Id,
                        errorId: (int)ErrorCodes.EInLogger.AllActions);

                    // The save carries the user id and no role id, whatever the caller's roles
                    // are.
                    queueMetadata.SetResultDataBytes(dataStoragesService.SaveForDownload(reportLocal.Name, reportLocal.Id, parametersValuesLocal, downloadTypeLocal, userIdLocal));
                    await signalR.Clients
                     .Group(signalRGroupLocal)
                     .CompletedAsync("Report : " + reportLocal.Name +
                         " finished executing. \nPlease check Completed page to see report results.");
                }
                catch (Exception ex)
                {
                    // A failure is recorded on the metadata; no completion message is sent to the
                    // group.
                    queueMetadata.MarkExecutionFailed();
                    logger.LogApplication(ex, "Error : ParametersController | " + ex.Message, new LogAction
                    {
                        ApplicationType = "WebReports",
                        UserId = userIdLocal,
                        ErrorType = "Error"
                    }
                    );
                }
            }, queueMetadata).GetAwaiter().GetResult();

            return Accepted();
        }

        /// <summary>
        /// Builds the metadata that Submit, Download and DownloadNoRole share with their work
        /// items. The user name is the identity name, or the user id when there is none; a null
        /// report leaves the report fields null; the queue type is "InMemory".
        /// </summary>
        private QueueWorkItemMetadata CreateQueueMetadata(ReportItem? report, string? userId, string action)
        {
            return new QueueWorkItemMetadata
            {
                ReportName = report?.Name,
                ReportDescription = report?.Description,
                ConnectionName = report?.ConnectionName,
                UserId = userId,
                UserName = User?.Identity?.Name ?? userId,
                Action = action,
                QueueType = "InMemory"
            };
        }

        /// <summary>
        /// Does the logic for the discovery of the queried report (if selected).
        /// </summary>
        /// <param name="validator">System provided validator for the report query.</param>
        /// <param name="reportQuery">Report query defining what report and version we need.</param>
        /// <returns>Found report (or report assignment).</returns>
        /// <exception cref="ArgumentException">Thrown when a there is an invalid query.</exception>
        private ReportItem? DiscoverReportFromQuery(ReportQueryValidator validator,
            ReportItem reportQuery)
        {
            // Remains null only if the lookup below returns null; both failure paths throw.
            ReportItem? report = null;
            // Used only for the error log in the lookup branch.
            var userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            // We need to discover the report, if not from UrlApiCall.
            if (!reportQuery.UrlAPIcall)
            {
                // Clearing first removes errors from binding the action's other arguments, so
                // IsValid reflects only the validator's results for this query.
                ModelState.Clear();
                var results = validator.Validate(reportQuery);
                // FluentValidation copies each failure into ModelState under its property name.
                results.AddToModelState(ModelState);
                if (!ModelState.IsValid)
                {
                    // All validation messages are combined into one exception for the caller to
                    // handle.
                    throw new ArgumentException(ModelState.GetFullErrorMessage());
                }
                try
                {
                    // We also need to discover what version to get if we are using assignments.
                    report = availableReports.GetReportAsync(reportQuery)
                        .GetAwaiter()
                        .GetResult();
                }
                catch (Exception ex)
                {
                    // The lookup failure is logged with the report name and view id before it is
                    // rethrown.
                    logger.LogApplication(
                            $"{nameof(ParametersController)} | Error executing report: {reportQuery.Name}. {ex.Message}",
                            "Executions",
                            null,
                            userId,
                            0,
                            reportQuery.ViewId,
                            (int)ErrorCodes.EInLogger.ParameterControllerError);
                    // Rethrown as ArgumentException carrying only the message, so the original
                    // exception type is lost; an ArgumentNullException raised by the rights check
                    // reaches callers as an ArgumentException.
                    throw new ArgumentException(ex.Message);

                }
            }

            else
            {
                // URL API calls skip validation and resolve a report assignment by id;
                // AssignmentId "42" loads assignment 42, while a null or non-numeric id throws
                // from int.Parse.
                report = availableReports
                    .GetReportAssignments(int.Parse(reportQuery.AssignmentId));

            }
            return report;
        }

        /// <summary>
        /// GET entry for URL API in-memory runs. It rebuilds the item from the API query, including
        /// the page title, and calls Execute with a null validator, which relies on the item taking
        /// the UrlAPIcall branch of DiscoverReportFromQuery.
        /// </summary>
        [HttpGet]
        public IActionResult ExecuteUrlAPI()
        {
            string TemData = TempData["ApiQueryData"] as string;
            if (TemData != null)
            {
                ApiQuery reportdata = JsonSerializer.Deserialize<ApiQuery>(TemData);
                ReportItem reportQuery = new ReportItem(reportdata.AssignmentId);
                reportQuery.Name = reportdata.Report;
                reportQuery.ConnectionId = reportdata.ConnectionId;
                reportQuery.ViewId = reportdata.ViewId;
                reportQuery.Type = reportdata.Type;
                reportQuery.PageTitle = reportdata.PageTitle;
                var result = Execute(null, reportdata.ViewParameters, reportQuery);
                // On success Execute returns the viewer path as the Ok value, so the browser is
                // sent there.
                if (result is OkObjectResult)
                {
                    return Redirect((result as OkObjectResult).Value.ToString());
                }
                // Execute answers only with Ok or BadRequest with a message, so every other result
                // here is a BadRequestObjectResult.
                return result as BadRequestObjectResult;
            }
            else
            {
                // With no API query in TempData there is nothing to execute.
                return BadRequest();
            }
        }

        /// <summary>
        /// Runs a report in memory and answers with the viewer URL instead of queuing. Resolution,
        /// reserved-word expansion, screening and merging follow the same order as the queued
        /// actions, and any exception is logged and turned into a 400 carrying its message.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult Execute([FromServices] ReportQueryValidator validator,
        ParameterViewModel[] viewParameters,
        ReportItem reportQuery)
        {
            try
            {

                var userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
                var isAdminOrRoleAdmin = httpContext.IsAdmin() || httpContext.IsRoleAdmin();

                reportQuery.UserId = userId;
                // Throws ArgumentException for an invalid query; the catch below turns that into a
                // 400.
                var report = DiscoverReportFromQuery(validator, reportQuery);
                foreach (var v in viewParameters)
                {
                    if (v.Value != null)
                    {
                        ReservedWords RWords = new ReservedWords($"{HttpContext.Request.Scheme}://{HttpContext.Request.Host}",
                                                                 connectionProfileName: report.ConnectionName,
                                                                 reportName: report.Name);
                        // Same expansion loop as the queued actions, with the bound written as
                        // Count - 1.
                        for (int i = 0; i <= RWords.ReservedWordsList.Count - 1; i++)
                        {
                            while (new Regex(RWords.ReservedWordsList[i], RegexOptions.IgnoreCase).Match(v.Value) is Match match && match != Match.Empty)
                            {
                                v.Value = ReservedWords.NonRangeReservedWords(RWords.ReservedWordsList[i], match.Value, new Parameter(), v.Value, false, "", "");
                            }
                        }
                    }
                }

                // A flagged value is answered with 400 before anything is saved.
                if (ValidateSQLInjection(viewParameters, report.Name, userId))
                {
                    return BadRequest("One of parameters contains forbidden value or statement!");
                }
                var parametersValues = parametersService.UpdateParametersValues(report.Name, viewParameters);

                // Default-query values are updated on the merged list here, before the in-memory
                // save; the queued actions in this controller do not make this call.
                ParametersExtensions.UpdateParametersDefaultQueryValues(parametersValues);
                logger.LogApplication("ParametersController | Executing View in memory: " + report.Name, "Executions",
                 errorType: null,
                 userId: userId,
                 connID: Convert.ToInt32(reportQuery.ConnectionId),
                 viewId: report.ViewId,
                 errorId: (int)ErrorCodes.EInLogger.ReportExecutedInMemory);

                // The returned id is part of the viewer URL built below.
                var saveId = dataStoragesService.SaveToMemory(report.Name, report.Id, parametersValues, userId);

                // URL API runs use the external viewer path; with saveId 17 and Type "Detail Grid"
                // a normal run gets "/Visualize/MemoryReport/17/?type=Detail Grid".
                var redirectString = reportQuery.UrlAPIcall ? "/VisualizeExternal/MemoryReport/" + saveId + "/?type=" + reportQuery.Type :
                  "/Visualize/MemoryReport/" + saveId + "/?type=" + reportQuery.Type;

                // check referer if it is iframe
                var isIframe = Request.Headers["Referer"].ToString().Contains("iframe=true") || reportQuery.IsIFrame;
                // Any non-empty page title is added to the URL.
                var isPageTitle = !String.IsNullOrEmpty(reportQuery.PageTitle);
                if (isIframe)
                {
                    // Added when the Referer contains "iframe=true" or the query is flagged as an
                    // iframe request.
                    redirectString += "&iframe=true";
                }
                if (isPageTitle)
                {
                    // The title is appended as it stands after the iframe flag.
                    redirectString += "&PageTitle=" + reportQuery.PageTitle;

                }

                // The path goes back as the Ok value so that both the form's script and
                // ExecuteUrlAPI can use it.
                return Ok(redirectString);
            }
            catch (Exception ex)
            {
                logger.LogApplication("Error : " + ex.Message + ": " + reportQuery.Name, "WebReports", "Error",
                    User?.FindFirstValue(ClaimTypes.NameIdentifier), Convert.ToInt32(reportQuery.ConnectionId), reportQuery.ViewId,
                    (int)ErrorCodes.EInLogger.ReportExecutedInMemoryError);
                // The inner exception's message is preferred when there is one.
                return BadRequest(ex.InnerException != null ? ex.InnerException.Message : ex.Message);
            }

        }

        /// <summary>
        /// Answers a change to a variable-filter field with the dependent fields and whether each
        /// should be enabled. It returns a bare 200 when the field is not a variable filter or has
        /// no dependants, and 500 with the message on error.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult VariableFilterCheck(ParameterViewModel parameterValue, string reportName)
        {
            try
            {
                // Loads the view itself, which supplies both the parameter definitions and the
                // view's variable filters.
                var result2 = viewService.GetView(reportName, null, false);

                var params2 = result2.Parameters.OrderBy(p => p.Order).ToList();
                // Matches the changed field by client id, and only among parameters marked as
                // variable filters.
                var selectVariableFilter = params2.Where(e => e.ClientId() == parameterValue.ClientId && e.VariableFilter).FirstOrDefault();
                if (selectVariableFilter != null)
                {
                    // Remove the "?" from name
                    var cleanedName = selectVariableFilter.Name?.Replace("?", "") ?? string.Empty;
                    // Dependants name their trigger without question marks; Replace removes every
                    // "?", so a trigger named "?Region" is matched by ByParameter "Region".
                    var connectedParameters = params2.Where(e => e.ByParameter == cleanedName).ToList();

                    logger.LogApplication("Variable Filter Check Name: " + cleanedName, "Executions",
                        errorType: null,
                        userId: null,
                        connID: 0,
                        viewId: null,
                        errorId: (int)ErrorCodes.EInLogger.VariableFilterCheck);
                    if (connectedParameters.Any())
                    {
                        string selectValue = null;
                        // An empty posted value leaves selectValue null, which disables every
                        // dependant.
                        if (!string.IsNullOrEmpty(parameterValue.Value))
                        {
                            selectValue = selectVariableFilter.VariableFilter
                                            ? result2.VariableFilters.FirstOrDefault(v => v.Name == parameterValue.Value)?.Statement
                                            : parameterValue.Value;

                        }
                        List<ParameterViewModel> enabledParameter = new List<ParameterViewModel>();
                        foreach (var parameter in connectedParameters)
                        {
                            var ParametersViewModel = parameter.ConvertToViewModel();
                            ParametersViewModel.ClientId = parameter.ClientId();
                            // A dependant is enabled only when its ParameterValue exactly equals
                            // the selected filter's statement.
                            ParametersViewModel.EnabledByParameter = !string.IsNullOrEmpty(selectValue) ? parameter.ParameterValue == selectValue : false;
                            enabledParameter.Add(ParametersViewModel);
                        }
                        return Json(enabledParameter);


                    }
                }
                // A bare 200 tells the form there is nothing to change.
                return StatusCode(200);

            }
            catch (Exception ex)
            {
                logger.LogApplication(ex, "Error : ParametersController | " + ex.Message, new LogAction
                {
                    ApplicationType = "WebReports",
                    UserId = User?.FindFirstValue(ClaimTypes.NameIdentifier),
                    ErrorType = "Error"
                }
                );
                return StatusCode(500, ex.Message);
            }

        }


        /// <summary>
        /// Answers a change to an ordinary field with the fields that depend on it and whether each
        /// should now be enabled; a bare 200 means none, and 500 carries the error message.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult ByParameterCheck(ParameterViewModel parameterValue, string reportName, string conID)
        {
            try
            {
                // Definitions are loaded with an empty connection id; conID is not used.
                var result2 = parametersService.GetParameters(reportName, "").GetAwaiter().GetResult();

                var params2 = result2.OrderBy(p => p.Order).ToList();
                // An unknown client id is treated as having no dependants.
                var currentTriggerParamter = params2.FirstOrDefault(m => m.ClientId() == parameterValue.ClientId);

                if (currentTriggerParamter == null)
                {
                    return StatusCode(200);
                }
                var param = parameterValue.Value;
                if (currentTriggerParamter != null)
                {
                    // For IN types the comparison value is what GetDynamicValues produces for a
                    // transient parameter carrying the trigger's Type, DataType, ObjectIdentifier
                    // and the posted value, rather than the raw posted text.
                    if (currentTriggerParamter.Type == "IN" || currentTriggerParamter.Type == "IN No Parenthesis")
                    {
                        var trigger = new Parameter
                        {
                            Type = currentTriggerParamter.Type,
                            DataType = currentTriggerParamter.DataType,
                            ObjectIdentifier = currentTriggerParamter.ObjectIdentifier,
                            Value = parameterValue.Value
                        };

                        param = trigger.GetDynamicValues();
                    }
                }

                // Dependants are found by the trigger's CleanName, compared exactly against
                // ByParameter.
                var connectedParameters = params2.Where(e => e.ByParameter == currentTriggerParamter.CleanName()).ToList();

                logger.LogApplication("ParametersController | ByParameterCheck Name: " + currentTriggerParamter.Name, "Executions",
                    errorType: null,
                    userId: null,
                    connID: 0,
                    viewId: null,
                    errorId: (int)ErrorCodes.EInLogger.ByParameterCheck);

                List<ParameterViewModel> enabledParameter = new List<ParameterViewModel>();

                if (connectedParameters.Any())
                {
                    foreach (var parameter in connectedParameters)
                    {
                        var ParametersViewModel = parameter.ConvertToViewModel();
                        ParametersViewModel.ClientId = parameter.ClientId();
                        // The comparison is an exact, case-sensitive string match.
                        ParametersViewModel.EnabledByParameter = parameter.ParameterValue == param;
                        enabledParameter.Add(ParametersViewModel);
                    }


                }
                // With no dependants the response is a bare 200 rather than an empty JSON array.
                if (enabledParameter.Any())
                {
                    return Json(enabledParameter);
                }
                return StatusCode(200);
            }
            catch (Exception ex)
            {
                logger.LogApplication(ex, "Error : ParametersController | " + ex.Message, new LogAction
                {
                    ApplicationType = "WebReports",
                    UserId = User?.FindFirstValue(ClaimTypes.NameIdentifier),
                    ErrorType = "Error"
                }
                );
                // The exception message goes back to the form with the 500 status.
                return StatusCode(500, ex.Message);
            }

        }

        /// <summary>
        /// This function executes when the dynamic list-parameter has it's first call.
        /// </summary>
        /// <param name="loadOptions"></param>
        /// <returns></returns>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public object GetDynamicComboboxParametersData(DataSourceLoadOptions loadOptions)
        {
            // Only the exact text "True" counts as a request to skip.
            bool skipFirstCall = GetParameter<string>("skipFirstCall") == "True";
            if (!skipFirstCall)
            {
                // Not skipping: the full dynamic query runs, since GetDynamicParametersData reads
                // the same flag and finds it unset.
                return GetDynamicParametersData(loadOptions);
            }

            // When skipping, the list holds at most the preset value, so the combobox can show it
            // without running the query.
            List<ParameterValue> parametersValues = new List<ParameterValue>();

            //If there are a pre set parameter from the parameters.js on skipping the first call
            // then show it as default value on the dynamic list
            string defaultParameter = GetParameter<string>("initialValue");

            if (!String.IsNullOrEmpty(defaultParameter))
            {
                parametersValues.Add(new ParameterValue { Value = defaultParameter });
            }
            // DataSourceLoader applies the grid's paging, sorting and filtering options to the
            // list.
            return DataSourceLoader.Load(parametersValues, loadOptions);
        }


        /// <summary>
        /// Loads the option list for a dynamic list field. The posted form values are screened and
        /// merged, the field's query is resolved to its connection, other fields' placeholders are
        /// substituted, and the query runs; when skipFirstCall is "True" the list is returned
        /// empty.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public object GetDynamicParametersData(DataSourceLoadOptions loadOptions)
        {
            // Stays empty when the first call is skipped.
            List<ParameterValue> parametersValues = new List<ParameterValue>();

            try
            {
                //If there are a pre set parameter from the parameters.js on skipping the first call
                // then don't get the dynamic list again - this is why we skip it!

                bool skipFirstCall = GetParameter<string>("skipFirstCall") == "True";

                if (!skipFirstCall)
                {
                    string currentParamName = GetParameter<string>("currentParamName");
                    string reportName = GetParameter<string>("reportName");
                    // This is the report's connection id, which the resolver below may replace
                    // with the connection named in the query.
                    string connectionId = GetParameter<string>("connectionId");

                    //Convert the parameters from the form

                    ParameterViewModel[] viewParameters = JsonSerializer.Deserialize<ParameterViewModel[]>(Request.Form["viewParameters"].ToString());
                    var viewParameters2 = viewParameters.OrderBy(s => s.Order).ToList();
                    var userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);

                    // Screening runs on the posted form values; a hit becomes an exception, so the
                    // client gets a 500 with the message.
                    if (ValidateSQLInjection(viewParameters, reportName, userId))
                    {
                        throw new ArgumentException("One of parameters contains forbidden value or statement!");
                    }
                    // The merged list supplies the query values used for substitution.
                    var paramtersValues = parametersService.UpdateParametersValues(reportName, viewParameters);

                    //Convert the trigger dynamic list parameter to current paramter
                    var currentParameter = paramtersValues.FirstOrDefault(p => p.Name == currentParamName);
                    // The name is matched exactly, including any question marks, while the name
                    // passed to the query service below has them removed.
                    if (currentParameter == null)
                    {
                        throw new ArgumentNullException(currentParamName, "Parameter is not defined");
                    }
                    var resolvedConnection = parametersService.ResolveDynamicQueryConnection(connectionId, currentParameter.DynamicQuery);
                    // The resolved text is written back so that GetDynamicQuery substitutes into
                    // the query without its connection marker.
                    currentParameter.DynamicQuery = resolvedConnection.Query;
                    // Replace all Query parameter with the appropriate value.
                    var Query = GetDynamicQuery(paramtersValues, currentParamName);
                    // The redaction flag comes from the same field and is passed on to the query
                    // service.
                    bool RedactQuery = GetRedactQuery(paramtersValues, currentParamName);
                    // The query runs on the resolved connection, which can differ from the posted
                    // connectionId.
                    parametersValues = parametersService.GetDynamicQueryParameters(resolvedConnection.ConnectionId, Query, RedactQuery, currentParamName.Replace("?", "")).ToList();


                }
            }
            catch (Exception ex)
            {
                logger.LogApplication("ParametersController | Error with dynamic query: " + ex.Message, "Executions",
                    errorType: null,
                    userId: User?.FindFirstValue(ClaimTypes.NameIdentifier),
                    connID: 0,
                    viewId: null,
                    errorId: (int)ErrorCodes.EInLogger.DynamicQueryError);
                // Errors go back as a 500 with the message instead of loader data.
                return StatusCode(500, ex.Message);
            }

            return DataSourceLoader.Load(parametersValues, loadOptions);
        }

        /// <summary>
        /// Same flow as GetDynamicParametersData, except that the query text is the field's
        /// DefaultValue and it runs on the posted connectionId with no connection resolution.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public object GetDynamicDefaultValueParametersData(DataSourceLoadOptions loadOptions)
        {
            // Stays empty when the first call is skipped.
            List<ParameterValue> parametersValues = new List<ParameterValue>();

            try
            {
                //If there are a pre set parameter from the parameters.js on skipping the first call
                // then don't get the dynamic list again - this is why we skip it!

                bool skipFirstCall = GetParameter<string>("skipFirstCall") == "True";

                if (!skipFirstCall)
                {
                    string currentParamName = GetParameter<string>("currentParamName");
                    string reportName = GetParameter<string>("reportName");
                    string connectionId = GetParameter<string>("connectionId");

                    //Convert the parameters from the form

                    ParameterViewModel[] viewParameters = JsonSerializer.Deserialize<ParameterViewModel[]>(Request.Form["viewParameters"].ToString());
                    var viewParameters2 = viewParameters.OrderBy(s => s.Order).ToList();
                    var userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);

                    // A flagged value is turned into an exception and answered with a 500.
                    if (ValidateSQLInjection(viewParameters, reportName, userId))
                    {
                        throw new ArgumentException("One of parameters contains forbidden value or statement!");
                    }
                    var paramtersValues = parametersService.UpdateParametersValues(reportName, viewParameters);

                    // Replace all Query parameter with the appropriate value.
                    var Query = GetDynamicDefaultValueQuery(paramtersValues, currentParamName);
                    bool RedactQuery = GetRedactQuery(paramtersValues, currentParamName);
                    // The query runs on the posted connection, unlike the dynamic list, which
                    // resolves one first.
                    parametersValues = parametersService.GetDynamicQueryParameters(connectionId, Query, RedactQuery, currentParamName.Replace("?", "")).ToList();


                }
            }
            catch (Exception ex)
            {
                logger.LogApplication("ParametersController | Error with dynamic query: " + ex.Message, "Executions",
                    errorType: null,
                    userId: User?.FindFirstValue(ClaimTypes.NameIdentifier),
                    connID: 0,
                    viewId: null,
                    errorId: (int)ErrorCodes.EInLogger.DynamicQueryError);
                // Errors go back as a 500 with the message instead of loader data.
                return StatusCode(500, ex.Message);
            }

            return DataSourceLoader.Load(parametersValues, loadOptions);
        }
        /// <summary>
        /// Rewrites the field's DynamicQuery in place and returns it, replacing each other field's
        /// name with its value; this is plain substring replacement in list order, so if "?Id"
        /// comes before "?IdList" it also rewrites part of "?IdList".
        /// </summary>
        private string GetDynamicQuery(List<Parameter> paramtersValues, string currentParamName)
        {
            //Convert the trigger dynamic list parameter to current paramter

            var currentParameter = paramtersValues.FirstOrDefault(p => p.Name == currentParamName);
            if (currentParameter == null)
            {
                // Thrown with the field name as ParamName; callers turn it into a 500.
                throw new ArgumentNullException(currentParamName, "Parameter is not defined");
            }

            // Replace all Query parameter with the appropriate value.
            foreach (var parameter in paramtersValues)
            {
                // The check is ordinal and case-sensitive.
                if (currentParameter.DynamicQuery.Contains(parameter.Name))
                {
                    // A suppressible field whose value equals its SuppressValue is removed from
                    // the query entirely.
                    if (parameter.AllowSuppressSQL)
                    {
                        if (parameter.QueryValue == parameter.SuppressValue)
                        {
                            currentParameter.DynamicQuery = currentParameter.DynamicQuery.Replace(parameter.Name, "");
                        }
                        else
                        {
                            // Otherwise the placeholder becomes the field's SQL fragment and the
                            // next line fills in placeholders that fragment contains: with
                            // SQLStatement "AND Region = ?Region" and QueryValue "'North'",
                            // "?Region" ends as "AND Region = 'North'".
                            currentParameter.DynamicQuery = currentParameter.DynamicQuery.Replace(parameter.Name, parameter.SQLStatement);
                            currentParameter.DynamicQuery = currentParameter.DynamicQuery.Replace(parameter.Name, parameter.QueryValue);
                        }
                    }
                    else
                    {
                        // A field that is not suppressible is replaced by its query value
                        // directly.
                        currentParameter.DynamicQuery = currentParameter.DynamicQuery.Replace(parameter.Name, parameter.QueryValue);
                    }


                }
            }


            // The returned text is also left on the parameter, since it was changed in place.
            return currentParameter.DynamicQuery;
        }

        /// <summary>
        /// Same substitution as GetDynamicQuery, applied to the field's DefaultValue, which holds
        /// the default-value query.
        /// </summary>
        private string GetDynamicDefaultValueQuery(List<Parameter> paramtersValues, string currentParamName)
        {
            //Convert the trigger dynamic list parameter to current paramter

            var currentParameter = paramtersValues.FirstOrDefault(p => p.Name == currentParamName);
            if (currentParameter == null)
            {
                throw new ArgumentNullException(currentParamName, "Parameter is not defined");
            }

            // Replace all Query parameter with the appropriate value.
            foreach (var parameter in paramtersValues)
            {
                // The check is ordinal and case-sensitive.
                if (currentParameter.DefaultValue.Contains(parameter.Name))
                {
                    if (parameter.AllowSuppressSQL)
                    {
                        // Here the suppress comparison uses the current field's SuppressValue.
                        if (parameter.QueryValue == currentParameter.SuppressValue)
                        {
                            currentParameter.DefaultValue = currentParameter.DefaultValue.Replace(parameter.Name, "");
                        }
                        else
                        {
                            // As in GetDynamicQuery, the placeholder becomes the SQL fragment and
                            // then any placeholder inside that fragment is filled with the query
                            // value.
                            currentParameter.DefaultValue = currentParameter.DefaultValue.Replace(parameter.Name, parameter.SQLStatement);
                            currentParameter.DefaultValue = currentParameter.DefaultValue.Replace(parameter.Name, parameter.QueryValue);
                        }
                    }
                    else
                    {
                        currentParameter.DefaultValue = currentParameter.DefaultValue.Replace(parameter.Name, parameter.QueryValue);
                    }


                }
            }


            // The returned text is also left on the parameter's DefaultValue.
            return currentParameter.DefaultValue;
        }

        /// <summary>
        /// Reads the redaction flag of the named field; a missing field throws just as in the query
        /// builders.
        /// </summary>
        private bool GetRedactQuery(List<Parameter> paramtersValues, string currentParamName)
        {
            //Convert the trigger dynamic list parameter to current paramter

            var currentParameter = paramtersValues.FirstOrDefault(p => p.Name == currentParamName);
            if (currentParameter == null)
            {
                throw new ArgumentNullException(currentParamName, "Parameter is not defined");
            }

            return currentParameter.RedactQuery;
        }

        /// <summary>
        /// Completion messages go to a group named after the user id, so only that user's
        /// connections receive them; without an id claim the shared "USERS" group is used.
        /// </summary>
        private string GetUserSignalRGroup()
        {
            var userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);

            var result = userId ?? "USERS";
            return result;
        }
    }
}
