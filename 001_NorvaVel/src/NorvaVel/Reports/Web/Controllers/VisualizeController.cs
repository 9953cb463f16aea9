/*
 * Handles report viewer actions for signed-in users: re-running stored or in-memory reports, and a
 * chat endpoint that sends a question about a finished report or a dashboard to viewerChatService.
 * ViewerChat checks access, the message and the API key, then asks BuildViewerChatContext to find
 * the storage (in-memory or persisted), check execution rights and load data and parameters.
 * CreateViewerChatContext then hands off to either the finished-report builder or the visualize
 * builder. Each builder writes the instructions and, on the first message of a conversation,
 * attaches a PDF or Excel export and an optional layout XML. A conversation is dropped once the
 * message count reported by the client reaches the configured limit, and the reply's markdown is
 * also returned as HTML.
 */
using System;
using System.IO;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using NorvaVel.Reports.Core.Extensions;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.AI;
using NorvaVel.Reports.Core.Models.Options;
using NorvaVel.Reports.Core.Models.Views;
using NorvaVel.Reports.Web.Controllers.Base;
using NorvaVel.Reports.Web.Extensions;
using NorvaVel.Reports.Web.Models;
using NorvaVel.Reports.Web.Utilities;
using DevExpress.DashboardAspNetCore;
using DevExpress.DashboardCommon;
using DevExpress.DashboardWeb;
using DevExpress.DataAccess;
using DevExpress.Utils;
using DevExpress.XtraReports.UI;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using HtmlAgilityPack;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.DataAnnotations;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using static DevExpress.XtraRichEdit.Export.Rtf.RtfExportSectionMarks;
using System.Collections.Generic;
using System.Data;
using System.Net.Http;
using System.Threading;
using Microsoft.AspNetCore.Authorization;

namespace NorvaVel.Reports.Web.Controllers
{
	/// <summary>
	/// Every action needs an authenticated user, and the actions then check per-report execution
	/// rights themselves.
	/// </summary>
	[Authorize]
	public class VisualizeController : BaseVisualizeController
    {
        /// <summary>
        /// Written into ViewerChatContext.ChatId, this constant by the finished-report builder and
        /// the next one by the visualize builder.
        /// </summary>
        private const string FinishedReportsChatId = "WR_FinishedReports";
        private const string VisualizeChatId = "WR_Visualize";
        private readonly IViewerChatService viewerChatService;
        /// <summary>
        /// Used only by ExportDashboardExcel to construct the WebDashboardExporter.
        /// </summary>
        private readonly DashboardConfigurator dashboardConfigurator;

        /// <summary>
        /// Most dependencies go straight to the base class, and only the chat service and the
        /// dashboard configurator are kept here.
        /// </summary>
        public VisualizeController(
            ILogger<VisualizeController> logger,
            IParametersService parametersService,
            IDataProtectionProvider provider,
            IKeyVaultService vaultService,
            IHttpContextAccessor httpContext,
            IDataStoragesService dataStoragesService,
            IView viewService,
            IBindFRService bindFRService,
            IAvailableReports availableReports,
            IConfiguration configuration,
            IOptionsSnapshot<APISettingsOptions> apiSettingsOptions,
            IViewerChatService viewerChatService,
            DashboardConfigurator dashboardConfigurator)
            : base(logger, parametersService, provider, vaultService, httpContext, dataStoragesService, viewService, bindFRService, availableReports, configuration, apiSettingsOptions)
        {
            this.viewerChatService = viewerChatService;
            this.dashboardConfigurator = dashboardConfigurator;
        }

        /// <summary>
        /// Also returned by name from MemoryRefresh and ReportRefresh when a rights check fails.
        /// </summary>
        [HttpGet]
        public IActionResult PermissionDenied()
        {
            return View();
        }

        /// <summary>
        /// Answers 200 with the body true and touches no service.
        /// </summary>
        [HttpGet]
        public IActionResult StatusCheck()
        {
            return Ok(true);
        }

        /// <summary>
        /// The JSON body must come with an antiforgery token, and the request's cancellation token
        /// is passed on to SendMessageAsync.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> ViewerChat([FromBody] ViewerChatRequestViewModel model, CancellationToken cancellationToken)
        {
            // Null when the claim is absent, and then passed as is to logging and to the rights
            // lookups.
            string userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            // The access check runs before model validation, so a caller without access gets 403
            // even when the body is empty. GetBeltalorLogSource accepts a null model and falls back
            // to the Visualize label.
            if (!HasViewerChatAccess())
            {
                logger.LogApplication(GetBeltalorLogSource(model) + " chat access denied", "WebReports", "Warning", userId, 0, null, 432);
                return Forbid();
            }

            // A message that is only whitespace counts as missing.
            if (model == null || string.IsNullOrWhiteSpace(model.Message))
            {
                logger.LogApplication(GetBeltalorLogSource(model) + " chat request rejected: missing message", "WebReports", "Warning", userId, 0, null, 433);
                return BadRequest("A chat message is required.");
            }

            // Rejected here with a 400 so no context is built and no export is produced when there
            // is no key to send with.
            if (apiSettings == null || string.IsNullOrWhiteSpace(apiSettings.Beltalor_APIKey))
            {
                logger.LogApplication(GetBeltalorLogSource(model) + " chat request rejected: API key is not configured", "WebReports", "Warning", userId, 0, null, 429);
                return BadRequest("Viewer chat is not configured. Add a Beltalor API key in Configuration > Settings.");
            }

            try
            {
                // A limit of zero or less is raised to 1. With a limit of 10, MessageCount 9 keeps
                // the conversation and MessageCount 10 starts a new one. With a limit of 0, any
                // MessageCount of 1 or more resets.
                int messagesPerThread = Math.Max(apiSettings.Beltalor_MaxMessages, 1);
                bool resetConversation = model.MessageCount >= messagesPerThread;
                // A null id makes the builders treat the request as a first message, so the
                // exports are attached again.
                string conversationId = resetConversation ? null : model.ConversationId;
                string viewerType = NormalizeViewerType(model);
                string logSource = GetBeltalorLogSource(viewerType);
                // Logged before the context is built, so a request that fails inside
                // BuildViewerChatContext still leaves this entry.
                logger.LogApplication(
                    logSource + " chat request received. ViewerType:" + viewerType +
                    " InMemory:" + model.InMemory +
                    " ResetConversation:" + resetConversation +
                    " MessageCount:" + model.MessageCount,
                    "WebReports",
                    "Info",
                    userId,
                    0,
                    null,
                    428);
                // Can throw UnauthorizedAccessException when the report is not found or rights are
                // missing, and InvalidOperationException when the layout or dashboard export
                // fails; the catches below handle both.
                ViewerChatContext context = BuildViewerChatContext(model, userId, conversationId);
                // Recomputed from the context, which the builders always set to one of the two
                // normalised labels.
                logSource = GetBeltalorLogSource(context.ViewerType);
                // The attachment count is 0 on follow-up messages and 1 or 2 on a first message,
                // depending on IncludeLayout.
                logger.LogApplication(
                    logSource + " chat context prepared. Report:" + context.ReportName +
                    " ViewerType:" + context.ViewerType +
                    " ChatId:" + context.ChatId +
                    " Attachments:" + context.Attachments.Count +
                    " ExistingConversation:" + !string.IsNullOrWhiteSpace(conversationId),
                    "WebReports",
                    "Info",
                    userId,
                    0,
                    context.ViewId,
                    430);
                ViewerChatResult result = await viewerChatService
                    .SendMessageAsync(context, cancellationToken)
                    .ConfigureAwait(false);

                logger.LogApplication(
                    logSource + " chat request completed. Report:" + context.ReportName +
                    " ViewerType:" + context.ViewerType +
                    " ChatId:" + context.ChatId +
                    " ResponseId:" + result.ResponseId,
                    "WebReports",
                    "Info",
                    userId,
                    0,
                    context.ViewId,
                    431);

                // If the service returns no conversation id, the id sent in the context is used,
                // and that is null after a reset. ConversationReset tells the caller that its
                // previous id was discarded.
                return Ok(new ViewerChatResponseViewModel
                {
                    ConversationId = result.ConversationId ?? context.ConversationId,
                    Message = result.Message,
                    HtmlMessage = ViewerChatMarkdownRenderer.ToHtml(result.Message),
                    ConversationReset = resetConversation
                });
            }
            catch (UnauthorizedAccessException e)
            {
                // Not-found and no-rights failures from context building come back as 400 with the
                // message, not as 403 like the earlier access check.
                logger.LogApplication(e, GetBeltalorLogSource(model) + " chat authorization failed: " + e.Message, new LogAction
                {
                    ApplicationType = "WebReports",
                    ErrorId = 434,
                    ErrorType = "Warning",
                    UserId = userId
                });
                return BadRequest(e.Message);
            }
            catch (ArgumentException e)
            {
                // ArgumentNullException derives from ArgumentException, so it also ends up here.
                logger.LogApplication(e, GetBeltalorLogSource(model) + " chat request validation failed: " + e.Message, new LogAction
                {
                    ApplicationType = "WebReports",
                    ErrorId = 435,
                    ErrorType = "Warning",
                    UserId = userId
                });
                return BadRequest(e.Message);
            }
            catch (InvalidOperationException e)
            {
                // Logged as an Error but still answered with a 400 carrying the exception message.
                logger.LogApplication(e, GetBeltalorLogSource(model) + " chat failed: " + e.Message, new LogAction
                {
                    ApplicationType = "WebReports",
                    ErrorId = 436,
                    ErrorType = "Error",
                    UserId = userId
                });
                return BadRequest(e.Message);
            }
            catch (Exception e)
            {
                // Any other exception is logged and rethrown, so the framework's error handling
                // builds the response. A cancelled request, which throws
                // OperationCanceledException, also lands here.
                logger.LogApplication(e, GetBeltalorLogSource(model) + " chat failed unexpectedly: " + e.Message, new LogAction
                {
                    ApplicationType = "WebReports",
                    ErrorId = 437,
                    ErrorType = "Error",
                    UserId = userId
                });
                throw;
            }
        }

        /// <summary>
        /// Re-runs an in-memory report by saving a fresh in-memory copy with the same report, role
        /// and parameter values, after checking that the user may open it with the requested type.
        /// </summary>
        [HttpGet]
        public ActionResult MemoryRefresh(string id, [FromQuery] string type)
        {
            type = VerifyType(type);
            string userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            DataStorageViewModel inMemoryReport = this.dataStoragesService.GetDataStorageDetailsFromMemory(id);
            // A missing in-memory entry and an empty type after VerifyType both lead to the same
            // denial view.
            if (inMemoryReport == null || string.IsNullOrEmpty(type))
                return View("PermissionDenied");

            ExecutionRights rights = this.availableReports.GetRights(inMemoryReport.ReportViewId, userId, null);

            // The verified type string has to appear in the view's enabled types for this user.
            if (!rights.EnabledTypes.Contains(type))
                return View("PermissionDenied");
            this.logger.LogApplication("Memory Refresh Initiated", "Executions", null, userId, 0, inMemoryReport.ReportName, 157);
            IEnumerable<Parameter> parameters = this.dataStoragesService.GetParametersValuesFromMemory(id);
            // SaveToMemory returns a new id, and the redirect below uses that id, not the incoming
            // one.
            string reportMemoryId = this.dataStoragesService.SaveToMemory(inMemoryReport.ReportName, inMemoryReport.ViewRolesId.ToString(), parameters, userId);

            return Redirect("/Visualize/MemoryReport/" + reportMemoryId + "/" + "?type=" + type);
        }

        /// <summary>
        /// storageId and roleId arrive protected by dataProtector. IDataProtector.Unprotect throws
        /// on a value it cannot read, and this action does not catch that.
        /// </summary>
        [HttpGet]
        public IActionResult ReportRefresh([FromQuery] string storageId, [FromQuery] string roleId, [FromQuery] string type)
        {
            string id = this.dataProtector.Unprotect(storageId);
            string roleIdString = null;
            if (!string.IsNullOrEmpty(roleId))
            {
                roleIdString = this.dataProtector.Unprotect(roleId);
            }
            string userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            // Only admins and role admins may pass the role id through to Update.
            bool isAdmin = this.httpContext.IsAdmin() || this.httpContext.IsRoleAdmin();

            // Parameters are read before the storage details are checked for null.
            IEnumerable<Parameter> baseParameters = this.dataStoragesService.GetParametersValues(id, roleIdString);
            DataStorageViewModel storageDetails = this.dataStoragesService.GetDataStorageDetails(id, roleIdString);
            if (storageDetails == null)
                return this.RedirectToAction("Completed", "Reports");

            // Validate access.
            ExecutionRights executionRights = this.availableReports.GetRights(storageDetails.ReportViewId, userId);
            type = VerifyType(type);
            bool allow = executionRights.EnabledTypes.Contains(type);
            if (!allow)
                return this.View("PermissionDenied");

            this.logger.LogApplication("Queued Report Refresh Initiated", "Executions", null, userId, 0, null, 64);
            
            // storageDetails cannot be null here because of the earlier return, so only
            // baseParameters decides this branch.
            if (baseParameters != null && storageDetails != null)
            {
                // A non-admin who supplies a roleId still gets the update without it.
                if (isAdmin && !string.IsNullOrEmpty(roleIdString))
                {
                    this.dataStoragesService.Update(id, storageDetails.ReportName, storageDetails.ViewRolesId.ToString(), baseParameters, userId, roleIdString);
                }
                else
                {
                    this.dataStoragesService.Update(id, storageDetails.ReportName, storageDetails.ViewRolesId.ToString(), baseParameters, userId);

                }
                // The redirect reuses the original protected query values, so the Report action
                // receives them in the same form as this one did.
                return this.Redirect($"/Visualize/Report?storageId={storageId}&roleId={roleId}&type={type}");
            }
            else
                return this.RedirectToAction("Completed", "Reports");
        }

        /// <summary>
        /// Finds the storage behind a chat request and checks rights before anything is exported.
        /// The in-memory path looks up request.Id in memory and checks rights on its view. The
        /// stored path resolves the storage from Id, StorageId and RoleId, checks storage access
        /// with ValidateUserAccess, then checks view rights for that storage. Every failure throws
        /// UnauthorizedAccessException.
        /// </summary>
        private ViewerChatContext BuildViewerChatContext(ViewerChatRequestViewModel request, string userId, string conversationId)
        {
            // Same normalisation as the caller, recomputed from the request.
            string viewerType = NormalizeViewerType(request);

            if (request.InMemory)
            {
                DataStorageViewModel inMemoryDetails = this.dataStoragesService.GetDataStorageDetailsFromMemory(request.Id);
                if (inMemoryDetails == null)
                    throw new UnauthorizedAccessException("The selected in-memory report could not be found.");

                ExecutionRights inMemoryRights = this.availableReports.GetRights(inMemoryDetails.ReportViewId, userId);
                if (!inMemoryRights.EnabledTypes.Contains(viewerType))
                    throw new UnauthorizedAccessException("You do not have access to chat with this viewer.");

                // Only finished-report chats need the raw rows, because visualize chats send the
                // dashboard's Excel export instead.
                System.Data.DataSet inMemoryDataSet = string.Equals(viewerType, "Finished Report", System.StringComparison.OrdinalIgnoreCase)
                    ? this.dataStoragesService.GetStorageDataTableFromMemory(request.Id)
                    : null;
                IEnumerable<Parameter> inMemoryParameters = this.dataStoragesService.GetParametersValuesFromMemory(request.Id);
                // Built for both viewer types, but only the visualize builder uses it.
                string inMemoryDashboardId = CreateInMemoryDashboardId(inMemoryDetails, request, userId, viewerType);

                return CreateViewerChatContext(
                    inMemoryDetails.ReportName,
                    inMemoryDetails.ReportViewId,
                    inMemoryDetails.ConnectionProfileId,
                    inMemoryDataSet,
                    inMemoryParameters,
                    viewerType,
                    request.Message,
                    conversationId,
                    inMemoryDashboardId,
                    request.DashboardState);
            }

            var storageDetails = GetDataStorageDetailsBaseOnURL(request.Id, request.StorageId, request.RoleId);
            if (storageDetails == null)
                throw new UnauthorizedAccessException("The selected report could not be found.");

            // Access to the storage is checked first, then execution rights on its view.
            Result access = this.dataStoragesService.ValidateUserAccess(storageDetails.Id, storageDetails.RoleId, userId);
            if (!access.Succeeded)
                throw new UnauthorizedAccessException("You do not have access to this report.");

            ExecutionRights rights = this.availableReports.GetRights(storageDetails.ReportViewId, userId, storageDetails.Id);
            if (!rights.EnabledTypes.Contains(viewerType))
                throw new UnauthorizedAccessException("You do not have access to chat with this viewer.");

            // Same rule as the in-memory branch: rows are loaded only for Finished Report.
            System.Data.DataSet dataSet = string.Equals(viewerType, "Finished Report", System.StringComparison.OrdinalIgnoreCase)
                ? this.dataStoragesService.GetStorageDataTable(storageDetails.Id)
                : null;
            IEnumerable<Parameter> parameters = this.dataStoragesService.GetParametersValues(storageDetails.Id, request.RoleId);
            string dashboardId = CreateStoredDashboardId(storageDetails, request, viewerType);

            return CreateViewerChatContext(
                storageDetails.ReportName,
                storageDetails.ReportViewId,
                storageDetails.ConnectionProfileId,
                dataSet,
                parameters,
                viewerType,
                request.Message,
                conversationId,
                dashboardId,
                request.DashboardState);
        }

        /// <summary>
        /// Loads the view definition by report name, copies the stored parameter values onto it and
        /// dispatches on viewerType. reportViewId, connectionProfileId and dataSet are used only by
        /// the finished-report path, and dashboardId and dashboardState only by the visualize path.
        /// </summary>
        private ViewerChatContext CreateViewerChatContext(
            string reportName,
            string reportViewId,
            object connectionProfileId,
            System.Data.DataSet dataSet,
            IEnumerable<Parameter> parameters,
            string viewerType,
            string message,
            string conversationId,
            string dashboardId,
            string dashboardState)
        {
            ViewInfo viewInfo = this.viewService.GetView(
                reportName,
                null,
                false,
                "",
                null,
                null);

            // Runs before either builder, so the bound report and its layout see the stored
            // parameter values.
            ApplyParametersToViewInfo(viewInfo, parameters);

            if (string.Equals(viewerType, "Finished Report", System.StringComparison.OrdinalIgnoreCase))
                return BuildFinishedReportChatContext(viewInfo, reportName, reportViewId, connectionProfileId, dataSet, message, conversationId);

            return BuildVisualizeChatContext(viewInfo, reportName, dashboardId, dashboardState, message, conversationId);
        }

        /// <summary>
        /// Loads the report layout, binds it to a trimmed copy of the stored data and builds a chat
        /// context. On a first message the context gets a PDF of the bound report and, if enabled,
        /// the layout text as XML.
        /// </summary>
        private ViewerChatContext BuildFinishedReportChatContext(
            ViewInfo viewInfo,
            string reportName,
            string reportViewId,
            object connectionProfileId,
            System.Data.DataSet dataSet,
            string message,
            string conversationId)
        {
            string userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            // A failed load becomes InvalidOperationException, which ViewerChat returns as a 400.
            if (!TryLoadFinishedReportLayout(viewInfo, reportName, reportViewId, connectionProfileId, userId, out XtraReport report))
                throw new InvalidOperationException("The finished report layout could not be loaded for chat.");

            // DataSet.Copy duplicates structure and rows, so removing a table below leaves the
            // service's DataSet unchanged. A null input becomes an empty DataSet.
            System.Data.DataSet reportDataSet = dataSet?.Copy() ?? new System.Data.DataSet();
            TrimFinishedReportDataSet(reportDataSet, viewInfo.FinishedReportDatatable);
            // BindReport's return value replaces the loaded report and is the one exported to PDF.
            report = this.bindFRService.BindReport(report, reportDataSet, viewInfo);

            // Falls back to default settings of the FRViewer chat type when the view defines none.
            BridgeitSettings settings = viewInfo.FRViewerBeltalorSettings ?? new BridgeitSettings(BeltalorChatType.FRViewer);
            // This is also true after a forced reset, because ViewerChat then passes a null id.
            bool isInitialMessage = string.IsNullOrWhiteSpace(conversationId);
            // The PDF and the XML share this base, so both carry the same timestamp.
            string baseFileName = CreateSafeFileBase(reportName);
            string layoutFileName = baseFileName + ".xml";
            ViewerChatContext context = BuildBaseChatContext(settings, message, conversationId);
            context.ChatId = FinishedReportsChatId;
            context.UserId = userId;
            context.ViewId = reportViewId;
            context.ReportName = reportName;
            context.ViewerType = "Finished Report";
            // The layout file is named in the instructions only when the XML is actually attached:
            // on a first message with IncludeLayout set.
            context.Instructions = BuildFinishedReportInstructions(
                settings,
                isInitialMessage && settings.IncludeLayout ? layoutFileName : null);

            // Follow-up messages carry only text, so the exports are attached once per
            // conversation id.
            if (isInitialMessage)
            {
                context.Attachments.Add(new ViewerChatAttachment
                {
                    FileName = baseFileName + ".pdf",
                    ContentType = "application/pdf",
                    Data = ExportReportPdf(report)
                });

                if (settings.IncludeLayout)
                {
                    // The layout file is the FinishedReport lines joined without separators and
                    // encoded as UTF-8, and it is empty when the view has no lines.
                    context.Attachments.Add(new ViewerChatAttachment
                    {
                        FileName = layoutFileName,
                        ContentType = "application/xml",
                        Data = Encoding.UTF8.GetBytes(BuildArrayListText(viewInfo.FinishedReport))
                    });
                }
            }

            return context;
        }

        /// <summary>
        /// Builds the context for dashboard chat, which works like the finished-report builder but
        /// attaches an Excel export of the dashboard in the caller's state. ViewId comes from the
        /// loaded view, and the user id is read from the claims.
        /// </summary>
        private ViewerChatContext BuildVisualizeChatContext(
            ViewInfo viewInfo,
            string reportName,
            string dashboardId,
            string dashboardState,
            string message,
            string conversationId)
        {
            BridgeitSettings settings = viewInfo.VizViewerBeltalorSettings ?? new BridgeitSettings(BeltalorChatType.VizViewer);
            bool isInitialMessage = string.IsNullOrWhiteSpace(conversationId);
            string baseFileName = CreateSafeFileBase(reportName);
            string layoutFileName = baseFileName + ".xml";
            ViewerChatContext context = BuildBaseChatContext(settings, message, conversationId);
            context.ChatId = VisualizeChatId;
            context.UserId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            context.ViewId = viewInfo?.ID;
            context.ReportName = reportName;
            context.ViewerType = "Visualize";
            context.Instructions = BuildVisualizeInstructions(
                settings,
                isInitialMessage && settings.IncludeLayout ? layoutFileName : null);

            if (isInitialMessage)
            {
                // ExportDashboardExcel throws InvalidOperationException when the dashboard id is
                // blank, so a first message without an id fails with a 400.
                context.Attachments.Add(new ViewerChatAttachment
                {
                    FileName = baseFileName + ".xlsx",
                    ContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                    Data = ExportDashboardExcel(dashboardId, dashboardState)
                });

                if (settings.IncludeLayout)
                {
                    // The layout text here comes from the view's Visualize lines.
                    context.Attachments.Add(new ViewerChatAttachment
                    {
                        FileName = layoutFileName,
                        ContentType = "application/xml",
                        Data = Encoding.UTF8.GetBytes(BuildArrayListText(viewInfo.Visualize))
                    });
                }
            }

            return context;
        }

        /// <summary>
        /// Model choice order: Beltalor_ChatModel, then Beltalor_model, then the built-in default. A
        /// max-token setting of zero or less becomes null, so no limit is sent.
        /// </summary>
        private ViewerChatContext BuildBaseChatContext(BridgeitSettings settings, string message, string conversationId)
        {
            // Holds the fields both viewers share: the tool flags, API logging and timeout come
            // from the per-viewer settings, and the key, temperature and top-p come from
            // apiSettings. Callers then fill in the identity, viewer type, instructions and
            // attachments.
            return new ViewerChatContext
            {
                ConversationId = conversationId,
                ApiKey = apiSettings.Beltalor_APIKey,
                Model = FirstNonBlank(apiSettings.Beltalor_ChatModel, apiSettings.Beltalor_model, "gpt-5.4"),
                UserMessage = message,
                EnableWebTools = settings.WebTools,
                EnableCodeInterpreter = settings.CodeInterpreter,
                EnableApiLogging = settings.APILogging,
                TimeoutMinutes = settings.Timeout,
                MaxOutputTokens = apiSettings.Beltalor_max_tokens <= 0 ? null : apiSettings.Beltalor_max_tokens,
                Temperature = apiSettings.Beltalor_temperature,
                TopP = apiSettings.Beltalor_top_p
            };
        }

        /// <summary>
        /// Works in two passes. First, each stored parameter copies its QueryValue onto the first
        /// view parameter with the same case-sensitive name. Stored parameters with no match are
        /// ignored, and a later duplicate overwrites an earlier one. Second, each view parameter
        /// flagged as VariableFilter whose value equals a filter's Name gets that filter's
        /// Statement instead. For example, a flagged parameter whose value becomes "LastMonth" is
        /// replaced by the Statement of the filter named "LastMonth". A null view or parameter list
        /// leaves the view unchanged.
        /// </summary>
        private static void ApplyParametersToViewInfo(ViewInfo viewInfo, IEnumerable<Parameter> parameters)
        {
            if (viewInfo == null || parameters == null)
                return;

            foreach (Parameter parameter in parameters)
            {
                for (int i = 0; i < viewInfo.Parameters.Count; i++)
                {
                    if (parameter.Name == viewInfo.Parameters[i].Name)
                    {
                        viewInfo.Parameters[i].Value = parameter.QueryValue;
                        break;
                    }
                }
            }

            foreach (Parameter parameter in viewInfo.Parameters)
            {
                if (parameter.VariableFilter)
                {
                    foreach (VariableFilter filter in viewInfo.VariableFilters)
                    {
                        if (parameter.Value == filter.Name)
                        {
                            parameter.Value = filter.Statement;
                            break;
                        }
                    }
                }
            }
        }

        private static void TrimFinishedReportDataSet(System.Data.DataSet dataSet, string dataTableSelection)
        {
            if (dataSet == null)
                return;

            // The match is case-sensitive. "Details" drops Summary, "Summary" drops Details, and
            // any other value, including null, keeps both. A guard that finds no such table makes
            // the case a no-op.
            switch (dataTableSelection)
            {
                case "Details" when dataSet.Tables.Contains("Summary"):
                    dataSet.Tables.Remove("Summary");
                    break;
                case "Summary" when dataSet.Tables.Contains("Details"):
                    dataSet.Tables.Remove("Details");
                    break;
            }
        }

        /// <summary>
        /// "finished report" in any casing becomes "Finished Report". Every other value, including
        /// a null request or a null type, becomes "Visualize".
        /// </summary>
        private static string NormalizeViewerType(ViewerChatRequestViewModel request)
        {
            return string.Equals(request?.ViewerType, "Finished Report", System.StringComparison.OrdinalIgnoreCase)
                ? "Finished Report"
                : "Visualize";
        }

        /// <summary>
        /// Accepts a null request, so the catch blocks can use it before the model is known to be
        /// valid.
        /// </summary>
        private static string GetBeltalorLogSource(ViewerChatRequestViewModel request)
        {
            return GetBeltalorLogSource(NormalizeViewerType(request));
        }

        private static string GetBeltalorLogSource(string viewerType)
        {
            return string.Equals(viewerType, "Finished Report", System.StringComparison.OrdinalIgnoreCase)
                ? "Beltalor Finished Report"
                : "Beltalor Visualize";
        }

        /// <summary>
        /// Instructions go in this order: the global Beltalor_Content, the per-view SystemPrompt,
        /// then the fixed formatting rules. Blank entries are skipped, and the layout sentence
        /// appears only when a file name is passed.
        /// </summary>
        private string BuildFinishedReportInstructions(BridgeitSettings settings, string layoutFileName)
        {
            StringBuilder instructions = new StringBuilder();
            AppendInstruction(instructions, this.apiSettings.Beltalor_Content);
            AppendInstruction(instructions, settings.SystemPrompt);
            AppendInstruction(instructions, "You're an assistant that replies based on the report data provided. ALWAYS use markdown.");
            AppendInstruction(instructions, "When presenting tabular data, output a GitHub-style markdown table with a header row and separator row.");
            AppendInstruction(instructions, "We're providing the underlying data for the report, and that includes fields, labels, expressions, and configurations. Only when asked about report layout, include the actual field name associated with the value.");
            if (!string.IsNullOrWhiteSpace(layoutFileName))
                AppendInstruction(instructions, "The layout of the report is inside of the " + layoutFileName + " file.");
            AppendInstruction(instructions, "For tables, never use backslashes like \\|, \\(, or \\).");
            AppendInstruction(instructions, "Do not wrap tables in triple backticks. Use right-aligning for currency and percent columns.");
            AppendInstruction(instructions, "Do not put multiple metrics in one column separated by pipes. Use separate columns or use <br> inside a cell.");
            AppendInstruction(instructions, "Never suggest follow-up prompts, questions, or actions. Never offer additional help.");
            AppendInstruction(instructions, "Never ask clarifying or closing questions unless explicitly required to answer the request.");
            AppendInstruction(instructions, "Never include call-to-action or conversational closing phrases. Responses must end immediately after fulfilling the request.");
            return instructions.ToString();
        }

        /// <summary>
        /// Follows the same order and rules as the finished-report instructions, except that the
        /// data is described as the dashboard's xlsx export.
        /// </summary>
        private string BuildVisualizeInstructions(BridgeitSettings settings, string layoutFileName)
        {
            StringBuilder instructions = new StringBuilder();
            AppendInstruction(instructions, this.apiSettings.Beltalor_Content);
            AppendInstruction(instructions, settings.SystemPrompt);
            AppendInstruction(instructions, "You're an assistant that is reviewing the dashboard's Excel export. You should always review every sheet in the xlsx file before responding.");
            AppendInstruction(instructions, "ALWAYS use markdown.");
            AppendInstruction(instructions, "When presenting tabular data, output a GitHub-style markdown table with a header row and separator row.");
            AppendInstruction(instructions, "We're providing the Excel export produced by the current dashboard visualization. Base answers on what is visible through that dashboard export.");
            if (!string.IsNullOrWhiteSpace(layoutFileName))
                AppendInstruction(instructions, "The layout of the dashboard is inside of the " + layoutFileName + " file.");
            AppendInstruction(instructions, "For tables, never use backslashes like \\|, \\(, or \\).");
            AppendInstruction(instructions, "Do not wrap tables in triple backticks. Use right-aligning for currency and percent columns.");
            AppendInstruction(instructions, "Do not put multiple metrics in one column separated by pipes. Use separate columns or use <br> inside a cell.");
            AppendInstruction(instructions, "Never suggest follow-up prompts, questions, or actions. Never offer additional help.");
            AppendInstruction(instructions, "Never ask clarifying or closing questions unless explicitly required to answer the request.");
            AppendInstruction(instructions, "Never include call-to-action or conversational closing phrases. Responses must end immediately after fulfilling the request.");
            return instructions.ToString();
        }

        /// <summary>
        /// Trims each non-blank text and separates entries with a line break but adds none before
        /// the first, so "  A " followed by "B" gives "A", a newline, then "B".
        /// </summary>
        private static void AppendInstruction(StringBuilder builder, string text)
        {
            if (builder == null || string.IsNullOrWhiteSpace(text))
                return;

            if (builder.Length > 0)
                builder.AppendLine();
            builder.Append(text.Trim());
        }

        /// <summary>
        /// Returns the first value that is not null or whitespace, untrimmed, or an empty string if
        /// there is none. BuildBaseChatContext ends its list with a literal, so its model is never
        /// empty.
        /// </summary>
        private static string FirstNonBlank(params string[] values)
        {
            foreach (string value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                    return value;
            }

            return string.Empty;
        }

        private static byte[] ExportReportPdf(XtraReport report)
        {
            // The whole PDF is written into memory, and ToArray returns a copy of the buffer.
            using var stream = new MemoryStream();
            report.ExportToPdf(stream);
            return stream.ToArray();
        }

        private byte[] ExportDashboardExcel(string dashboardId, string dashboardStateJson)
        {
            // A blank id throws InvalidOperationException, which ViewerChat turns into a 400.
            if (string.IsNullOrWhiteSpace(dashboardId))
                throw new InvalidOperationException("The dashboard could not be identified for chat export.");

            // With no state JSON the export uses a default DashboardState; otherwise the state
            // sent by the caller is loaded.
            DashboardState state = new DashboardState();
            if (!string.IsNullOrWhiteSpace(dashboardStateJson))
                state.LoadFromJson(dashboardStateJson);

            // The xlsx export also writes out the dashboard's filters and parameter values.
            DashboardExcelExportOptions options = new DashboardExcelExportOptions
            {
                Format = ExcelFormat.Xlsx,
                ExportFilters = true,
                ExportParameters = true
            };

            using var stream = new MemoryStream();
            var exporter = new WebDashboardExporter(this.dashboardConfigurator);
            exporter.ExportToExcel(dashboardId, stream, state, options);
            return stream.ToArray();
        }

        /// <summary>
        /// Its ToString form is the dashboard id that ExportDashboardExcel passes to the exporter.
        /// In-memory ids use "InMemory", the user id and a true flag.
        /// </summary>
        private static string CreateInMemoryDashboardId(DataStorageViewModel inMemoryReport, ViewerChatRequestViewModel request, string userId, string viewerType)
        {
            return new ReportIdentifier(
                inMemoryReport.ReportName,
                inMemoryReport.ReportViewId,
                "InMemory",
                userId,
                viewerType,
                true,
                request.Id).ToString();
        }

        /// <summary>
        /// Stored ids use "Role" or "User" according to IsRole, the storage id where the in-memory
        /// form has the user id, and a false flag.
        /// </summary>
        private static string CreateStoredDashboardId(DataStorageViewModel storageDetails, ViewerChatRequestViewModel request, string viewerType)
        {
            return new ReportIdentifier(
                storageDetails.ReportName,
                storageDetails.ReportViewId,
                storageDetails.IsRole ? "Role" : "User",
                storageDetails.Id,
                viewerType,
                false,
                request.Id).ToString();
        }

        /// <summary>
        /// Appends each element's string form with no separators. A null or empty list gives an
        /// empty string, and null elements add nothing.
        /// </summary>
        private static string BuildArrayListText(System.Collections.ArrayList lines)
        {
            if (lines == null || lines.Count == 0)
                return string.Empty;

            StringBuilder builder = new StringBuilder();
            foreach (var line in lines)
                builder.Append(line);

            return builder.ToString();
        }

        /// <summary>
        /// A blank name becomes "viewer". Characters the platform forbids in file names and spaces
        /// become '_', and a local timestamp in yyyyMMdd_HHmmss_fff form is appended. For example,
        /// "Sales/Q1 Totals" becomes "Sales_Q1_Totals_" followed by the timestamp.
        /// </summary>
        private static string CreateSafeFileBase(string reportName)
        {
            string base_name = string.IsNullOrWhiteSpace(reportName) ? "viewer" : reportName;
            foreach (char invalidChar in System.IO.Path.GetInvalidFileNameChars())
                base_name = base_name.Replace(invalidChar, '_');

            return $"{base_name.Replace(" ", "_")}_{DateTime.Now:yyyyMMdd_HHmmss_fff}";
        }

    }
}
