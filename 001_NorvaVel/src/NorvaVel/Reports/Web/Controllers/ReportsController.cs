/*
 * Serves the report pages: the report list, completed report storages, download, preview and
 * background re-run of stored reports, a per-user expression grid, the report scheduler and the
 * caller's private connection profiles. Storage and role ids sent to the browser are encrypted by
 * EncodedOutput with the data protector and decrypted again with the same protector when they come
 * back to ShowParameters, DeleteCompleted, DownloadReport, PreviewReport and ReportReExecute. A
 * schedule flows from AddReportSchedule through ValidateSchedule, the assignment lookup, parameter
 * value building, default value resolution, copying of resolved values and two injection scans
 * before the schedule service stores it. Most per-user data is keyed by the name identifier claim,
 * and several service calls are waited on synchronously with GetAwaiter().GetResult().
 */
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Connections;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Web.Controllers.Base;
using NorvaVel.Reports.Web.Extensions;
using NorvaVel.Reports.Web.Models;
using DevExpress.XtraReports.UI;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using BraneNo.Hubs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using EncryptionData = System.Security.Cryptography;
namespace NorvaVel.Reports.Web.Controllers
{
    /// <summary>
    /// Every action needs an authenticated user; the role lists on single actions narrow this
    /// further.
    /// </summary>
    [Authorize]
    public class ReportsController : BaseController
    {
        readonly IAvailableReports availableReports;
        readonly IHttpContextAccessor httpContext;
        readonly IDataStoragesService dataStoragesService;
        readonly IReportSchedulesService reportSchedulesService;
        /// <summary>
        /// Holds each user's expression list under the key built by GetExpressionCacheKey; nothing
        /// else in this class reads or writes it.
        /// </summary>
        readonly IMemoryCache cache;
        readonly IExpressionService expressionService;
        /// <summary>
        /// Protects every id handed to the grids and unprotects it on the way back; Unprotect
        /// throws a CryptographicException for a payload made under a different purpose or key
        /// ring.
        /// </summary>
        readonly IDataProtector dataProtector;
        readonly IKeyVaultService vaultService;
        readonly ILogger<ReportsController> logger;
        readonly IParametersService parametersService;
        readonly IConnectionProfileService connectionProfileService;
        readonly IConfiguration configuration;
        readonly IQueryService queryService;

        public ReportsController(IAvailableReports availableReports, IHttpContextAccessor httpContext, IReportSchedulesService reportSchedulesService, IMemoryCache cache
        , IKeyVaultService vaultService, IDataProtectionProvider provider, IExpressionService expressionService, ILogger<ReportsController> logger, IDataStoragesService dataStoragesService, IConnectionProfileService connectionProfileService, IConfiguration configuration, IParametersService parametersService, IQueryService queryService)
        {
            this.httpContext = httpContext;
            this.availableReports = availableReports;
            this.dataStoragesService = dataStoragesService;
            this.reportSchedulesService = reportSchedulesService;
            this.cache = cache;
            this.expressionService=expressionService;
            this.vaultService=vaultService;
            // The purpose string comes from vaultService.KeyControllers, so ids protected by
            // EncodedOutput can only be unprotected while that value stays the same.
            dataProtector = provider.CreateProtector(this.vaultService.KeyControllers);
            this.logger=logger;
            this.parametersService=parametersService;
            this.connectionProfileService = connectionProfileService;
            this.configuration=configuration;
            this.queryService = queryService;
        }


        public async Task<IActionResult> Index()
        {
            // The view reads this flag; a user without the name identifier claim passes null to
            // the service.
            ViewData["HasPrivateConnection"] = await connectionProfileService.UserHasPrivateConnectionsAsync(User?.FindFirstValue(ClaimTypes.NameIdentifier));
            return View();
        }

        public async Task<IActionResult> Completed()
        {
            // This is the page ReportReExecute redirects to once it has queued the re-run, so it
            // gets the same private connection flag as Index.
            ViewData["HasPrivateConnection"] = await connectionProfileService.UserHasPrivateConnectionsAsync(User?.FindFirstValue(ClaimTypes.NameIdentifier));
            return View();
        }

        /// <summary>
        /// Admins get every report assignment and other users only their own; rows that differ only
        /// in Type are then merged, and DataSourceLoader applies the grid's paging, sorting and
        /// filtering to the merged list.
        /// </summary>
        [HttpPost, ValidateAntiForgeryToken]
        public object GetReportItems(DataSourceLoadOptions loadOptions)
        {
            var loggedUserId = User?.FindFirstValue(ClaimTypes.NameIdentifier);

            // GetParameter reads the value from the request; only the exact text "true" turns role
            // rows on.
            var showRoles = GetParameter<string>("showRoles") == "true";

            IEnumerable<ReportItem> list = new List<ReportItem>();
            if (httpContext.IsAdmin())
                list = availableReports.GetAllReportsAssignments(showRoles).ToList();
            else
                list = availableReports.GetReportsAssignmentsAsync(loggedUserId, showRoles).GetAwaiter().GetResult().ToList();

            // Map & select fields for the DevExtreme DataGrid
            if (list.Any())
            {
                // Rows are merged when connection, role, name, view, category and description all
                // match, so the same report shown under two roles stays as two rows.
                list = list.GroupBy(g => new { g.ConnectionId, g.ConnectionName, g.RoleId, g.Role, g.Name, g.ViewId, g.Category, g.Description }).Select(s =>
                {
                    // Types are trimmed, de-duplicated and sorted ignoring case, keeping the first
                    // spelling seen; types "PDF ", "pdf" and "Excel" become ["Excel", "PDF"] and
                    // Type reads "Excel | PDF". Blank types are dropped, so a group with none gets
                    // an empty Type.
                    var reportTypes = s.Select(g => g.Type).Where(type => !string.IsNullOrWhiteSpace(type)).Select(type => type.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(type => type, StringComparer.OrdinalIgnoreCase).ToArray();

                    var newReportItem = new ReportItem
                    {
                        ConnectionId = s.Key.ConnectionId,
                        ConnectionName = s.Key.ConnectionName,
                        Role = s.Key.Role,
                        RoleId = s.Key.RoleId,
                        Name = s.Key.Name,
                        ViewId = s.Key.ViewId,
                        Category = s.Key.Category,
                        Description = s.Key.Description,
                        Type = string.Join(" | ", reportTypes),
                        Types = reportTypes
                    };

                    return newReportItem;
                }).ToList();
            }

            return DataSourceLoader.Load(list, loadOptions);
        }

        /// <summary>
        /// The argument named storageId carries a protected role id here; it is unprotected into
        /// roleId, and when it is empty the rights are looked up with a null role.
        /// </summary>
        [HttpPost, ValidateAntiForgeryToken]
        public object CheckReportExecutionRights(string reportId, string storageId)
        {
            var id = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            string roleId = null;

            if (!string.IsNullOrEmpty(storageId))
            {
                roleId = dataProtector.Unprotect(storageId);//decrypt role id
            }

            var rights = availableReports.GetRights(reportId, id, roleId);
            return Json(rights);
        }

        /// <summary>
        /// Get the completed reports visible to the user
        /// </summary>
        /// <param name="loadOptions"></param>
        /// <returns></returns>
        [HttpPost, ValidateAntiForgeryToken]
        public async Task<object>GetCompletedItems(DataSourceLoadOptions loadOptions)
        {
            var id = User?.FindFirstValue(ClaimTypes.NameIdentifier);

            var sStartDate = GetParameter<string>("startDate");//read the request and get the start date
            var sEndDate = GetParameter<string>("endDate");//read the request and get the end date
            // Convert.ToDateTime uses the current culture; a missing parameter becomes
            // DateTime.MinValue and text it cannot parse throws a FormatException.
            DateTime startDate=Convert.ToDateTime(sStartDate);//convert
            DateTime endDate = Convert.ToDateTime(sEndDate);//convert
            if (httpContext.IsAdmin())
            {
                // Admins see storages of all users in the date range, while the other branch asks
                // only for the caller's; both leave out in-memory reports before the ids are
                // protected.
                var list = dataStoragesService.GetDataStorages(startDate, endDate).Where(a => a.ReportType != NorvaVel.Reports.Services.WebReportsKeys.ReportType.IN_MEMORY.ToString()).ToList();
                list = EncodedOutput(list, true);
                return DataSourceLoader.Load(list, loadOptions);
            }
            else
            {
                var list = (await dataStoragesService.GetDataStoragesAsync(id, startDate, endDate)).Where(a => a.ReportType != NorvaVel.Reports.Services.WebReportsKeys.ReportType.IN_MEMORY.ToString()).ToList(); //get the completed storages
                list = EncodedOutput(list, false);
                return DataSourceLoader.Load(list, loadOptions);//return to the dxgrid
            }
        }


        [HttpPost, ValidateAntiForgeryToken]
        public IActionResult ShowParameters(string storageId, string roleId)
        {
            // The storage id must be a payload made by EncodedOutput; a plain id throws here
            // before any data is read.
            storageId = dataProtector.Unprotect(storageId);//decrypt storage id

            if (!string.IsNullOrEmpty(roleId))
            {
                // The role id is optional and stays as sent when empty, so the service receives
                // either a decrypted id or an empty value.
                roleId = dataProtector.Unprotect(roleId);
            }

            var parameters = dataStoragesService.GetParametersValues(storageId, roleId);
            return PartialView("Partials/_Parameters", parameters);
        }

        /// <summary>
        /// Delete Completed Report
        /// </summary>
        /// <param name="keys"></param>
        [HttpPost, ValidateAntiForgeryToken]
        public void DeleteCompleted(string keys)
        {
            if (keys!=null)
            {
                var listOfCompleted = keys.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                if (listOfCompleted.Length>0)
                {
                    var id = User?.FindFirstValue(ClaimTypes.NameIdentifier);

                    foreach (var e in listOfCompleted)
                    {
                        // Each key is decrypted and deleted in turn, so a key that fails to
                        // unprotect throws after the earlier ones have already been deleted.
                        string storageId = dataProtector.Unprotect(e);//decrypt storage id
                        dataStoragesService.DeleteStorage(storageId, id);
                    }
                }
            }
        }

        /// <summary>
        /// Decrypts both ids, checks the caller's access to that storage and role, and only then
        /// reads the stored file; a failed check redirects to the permission denied page.
        /// </summary>
        [HttpGet]
        public IActionResult DownloadReport([FromQuery]string storageId, [FromQuery] string roleId)
        {
            string storageIdClean = dataProtector.Unprotect(storageId);//decrypt storage id

            string roleIdClean = null;
            if (!string.IsNullOrEmpty(roleId))
            {
                roleIdClean = dataProtector.Unprotect(roleId);
            }

            var userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            var accessValidateResult = dataStoragesService.ValidateUserAccess(storageIdClean, roleIdClean, userId);
            if (!accessValidateResult.Succeeded)
            {
                return RedirectToAction("PermissionDenied", "Visualize");
            }

            var file = dataStoragesService.GetFileForDownload(storageIdClean);
            // The download name is the stored report name without its extension, a dash, the
            // current local date in MMddyyy form and the extension in lower case; "Sales.pdf" with
            // extension ".PDF" becomes "Sales-<date>.pdf".
            var fileNameUse = Path.GetFileNameWithoutExtension(file.ReportName) + "-" + DateTime.Now.ToString("MMddyyy") + file.Extension.ToLower();
            
            return File(file.Output, SolriLor.MimeTypes.GetMimeType(file.Extension.ToLower()), fileNameUse);
        }

        /// <summary>
        /// Uses the same decryption and access check as DownloadReport but renders the stored file
        /// in the report viewer instead of sending it.
        /// </summary>
        [HttpGet]
        public IActionResult PreviewReport([FromQuery] string storageId, [FromQuery] string roleId)
        {
            string storageIdClean = dataProtector.Unprotect(storageId);//decrypt storage id
            string roleIdClean = null;
            if (!string.IsNullOrEmpty(roleId))
            {
                roleIdClean = dataProtector.Unprotect(roleId);
            }

            var userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            var accessValidateResult = dataStoragesService.ValidateUserAccess(storageIdClean, roleIdClean, userId);
            if (!accessValidateResult.Succeeded)
            {
                return RedirectToAction("PermissionDenied", "Visualize");
            }

            var file = dataStoragesService.GetFileForDownload(storageIdClean);
            // The extension is compared case-sensitively with ".PRNX"; any other stored format
            // also ends at the permission denied redirect.
            if (file.Extension == ".PRNX")
            {
                XtraReport report = new XtraReport();

                // The stored bytes are loaded straight into the printing system as a finished
                // document, so the report is shown as it was run and not run again.
                report.PrintingSystem.LoadDocument(file.Output);

                // The embed code points at the external preview route for the file's short URL and
                // is built from the scheme and host of the current request.
                ViewData["EmbedCode"] = $"<iframe src='{Request.Scheme}://{Request.Host}/VisualizeExternal/PreviewReport/{file.ShortURL}' style='width:100%; height:100%; border:0px'></iframe>";
                return View("~/Views/Visualize/Report.cshtml", report);

            }

            return RedirectToAction("PermissionDenied", "Visualize");
        }

        /// <summary>
        /// Checks access and reads the stored parameters and storage details on the request thread,
        /// starts the re-run in the background and redirects to the Completed page at once without
        /// waiting for it.
        /// </summary>
        [HttpGet]
        [Authorize(Roles = "Admin,RoleAdmin,Queue")]
        public IActionResult ReportReExecute([FromServices] IServiceScopeFactory serviceScopeFactory, [FromQuery] string storageId, [FromQuery] string roleId, [FromQuery] string iframe)
        {
            string storageIdClean = dataProtector.Unprotect(storageId);//decrypt storage id
            string roleIdClean = null;
            if (!string.IsNullOrEmpty(roleId))
            {
                roleIdClean = dataProtector.Unprotect(roleId);
            }
            
            // The user id, the admin flag and the SignalR group are read here, before Task.Run,
            // because the request's HttpContext cannot be relied on after the response has been
            // sent.
            var userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);

            bool isAdminOrRoleAdmin = httpContext.IsAdmin() || httpContext.IsRoleAdmin();
            var signalRGroup = GetUserSignalRGroup();

            var accessValidateResult =  dataStoragesService.ValidateUserAccess(storageIdClean, roleIdClean, userId);
            if (!accessValidateResult.Succeeded)
            {
                return RedirectToAction("PermissionDenied", "Visualize");
            }

            var paramtersValues = dataStoragesService.GetParametersValues(storageIdClean, roleIdClean);
            var dataStorage= dataStoragesService.GetDataStorageDetails(storageIdClean, roleIdClean);
                       
            // The task is not awaited; any exception inside it is caught and logged, so a failed
            // re-run is never reported back to the browser.
            _ = Task.Run(async () =>
            {
                //random º
                await Task.Delay(new Random().Next(1, 10)).ConfigureAwait(false);

                try
                {
                    // A new DI scope is created because the request's scoped services may already
                    // be disposed when the task runs; the services are resolved from this scope
                    // and not from the controller's fields.
                    using (var scope = serviceScopeFactory.CreateScope())
                    {
                        var service = scope.ServiceProvider.GetService<IDataStoragesService>();
                        var context = scope.ServiceProvider.GetService<IHubContext<ReportCompletedHub, IReportCompletedHub>>();

                        if (paramtersValues == null && dataStorage == null)
                        {
                            throw new ArgumentNullException("Missing Parameters or DataStorage");
                        }

                        // Downloadable storages go to UpdateForDownload; other storages go to
                        // Update, which also gets the role id only when the caller is Admin or
                        // RoleAdmin and a role id was sent.
                        if (dataStorage.IsDownloadable)
                        {
                            service.UpdateForDownload(dataStorage.Id, paramtersValues, userId);
                        }
                        else if (isAdminOrRoleAdmin && !string.IsNullOrEmpty(roleIdClean))
                        {
                            //This is for admin queues that have a role association
                            service.Update(dataStorage.Id, dataStorage.ReportName, dataStorage.ViewRolesId.ToString(), paramtersValues, userId, roleIdClean);
                        }
                        else
                        {
                            service.Update(dataStorage.Id, dataStorage.ReportName, dataStorage.ViewRolesId.ToString(), paramtersValues, userId);
                        }

                        // The notification goes to the SignalR group named by the caller's id, or
                        // "USERS" when there is none, and the task blocks until it is sent.
                        context.Clients.Group(signalRGroup).CompletedAsync($"Report : {dataStorage.ReportName} has been re-executed.").GetAwaiter().GetResult();
                    }

                }
                catch (Exception ex)
                {
                    logger.LogApplication(ex, $"Error : ParametersController | {ex.Message}", new LogAction { ApplicationType = "WebReports", UserId = userId, ErrorType = "Error" });
                }
            });

            // Only the exact text "true" carries the iframe flag on to the Completed page.
            if (iframe == "true")
            {
                return RedirectToAction("Completed", "Reports", new { iframe = iframe });
            }
            
            return RedirectToAction("Completed", "Reports");
        }

        /// <summary>
        /// The group name is the name identifier claim, falling back to the shared group "USERS"
        /// when that claim is missing.
        /// </summary>
        private string GetUserSignalRGroup()
        {
            var userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            return userId ?? "USERS";
        }

        /// <summary>
        /// Cipher on click Report item web page id
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        private List<DataStorageViewModel> EncodedOutput(List<DataStorageViewModel> list, bool isAdmin)
        {
            if (list.Any())
            {
                var userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);

                list.ForEach(l =>
                {
                    // Id is always replaced by its protected form, which is the form
                    // ShowParameters, DeleteCompleted and the download actions expect back.
                    l.Id = dataProtector.Protect(l.Id);

                    // Rows without a role always get the delete button; for rows with a role the
                    // flag depends on admin status, role-admin status and ownership.
                    if (!string.IsNullOrEmpty(l.RoleId))
                    {
                        l.RoleId = dataProtector.Protect(l.RoleId);
                        l.IsDeleteEnabled = isAdmin || httpContext.IsRoleAdmin() || l.UserId == userId && string.IsNullOrEmpty(l.RoleId);//the delete button shows to the owner of the storage or the user with role admin
                                }
                    else l.IsDeleteEnabled = true;
                });
            }

            return list;
        }

        [Authorize(Roles = "Admin")]
        public IActionResult Expressions()
        {   
            return View();
        }

        [Authorize(Roles = "Admin")]
        [HttpPost, ValidateAntiForgeryToken]
        public IActionResult ReloadExpressionGrid()
        {
            return PartialView("Partials/_ExpressionGrid");
        }

        /// <summary>
        /// Builds a table from SampleData.OrdersWithCustomerInfo, adds the caller's cached
        /// expressions to it as columns, and converts it to dynamic objects so DataSourceLoader can
        /// page and filter it.
        /// </summary>
        [Authorize(Roles = "Admin")]
        public object GetExpressionData(DataSourceLoadOptions loadOptions)
        {
            var items = SampleData.OrdersWithCustomerInfo;

            var table = expressionService.CreateToDataTable(items);

            List<ExpressionModel> expressionList;
            // With no cache entry, or one that has expired, the list is empty and the sample table
            // is returned without added columns.
            cache.TryGetValue(GetExpressionCacheKey(), out expressionList);
            if (expressionList == null)
            {
                expressionList = new List<ExpressionModel>();
            }

            if ((expressionList != null) && (expressionList.Any()))
            {
                //dynamically add columns
                table = expressionService.ApplyExpressionTo(table, expressionList, true);
            }

            //transform back to IEnumerable for DataSourceLoader
            dynamic transformed = expressionService.ConvertToDynamics(table);//collection transformed dynamic

            return DataSourceLoader.Load(transformed, loadOptions);
        }

        /// <summary>
        /// Appends the posted expression to the caller's cached list; a null model leaves the cache
        /// alone, and the same expression posted twice is stored twice.
        /// </summary>
        [Authorize(Roles = "Admin")]
        [HttpPost, ValidateAntiForgeryToken]
        public IActionResult AddExpressionToGrid(ExpressionModel model)
        {
            if (model != null)
            {
                List<ExpressionModel> expressionList;
                var cachekey = GetExpressionCacheKey();
                cache.TryGetValue(cachekey, out expressionList);
                if (expressionList == null)
                {
                    expressionList = new List<ExpressionModel>();
                }
                
                expressionList.Add(model);

                // Sliding expiration drops the list after 30 minutes without any read or write of
                // the entry, and each GetExpressionData or AddExpressionToGrid call extends it.
                var cacheEntryOptions = new MemoryCacheEntryOptions().SetSlidingExpiration(TimeSpan.FromMinutes(30));

                // The list taken from the cache has already been changed in place; Set stores it
                // again with the new expiration options.
                cache.Set(cachekey, expressionList, cacheEntryOptions);
            }

            return Ok();
        }

        private string GetExpressionCacheKey()
        {
            var userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            // A user without the name identifier claim gets the key "_Expression_" with nothing
            // after it.
            string cachekey = $"_Expression_{userId}";
            return cachekey;
        }

        #region Reports Scheduler
        [Authorize(Roles = "Admin,Scheduler")]
        public IActionResult Scheduler()
        {
            return View();
        }

        /// <summary>
        /// Picks a calendar colour for one schedule from its executions; an unknown schedule
        /// returns an empty 200 response.
        /// </summary>
        [Authorize(Roles = "Admin,Scheduler")]
        [HttpPost, ValidateAntiForgeryToken]
        public async Task<object> GetReportStatus(ReportSchedule report)
        {
            var result = await reportSchedulesService.GetScheduleAndExecutionsAsync(report.Id);

            if (result != null)
            {
                if (!result.Executions.Any())
                {
                    return Ok(new ResourceColor { Id = result.Id, Color = "#0AB6D1" });//Scheduled, waiting for execution
                }
                else
                {
                    // ParseExact throws a FormatException when the start or end text does not
                    // match this pattern, and that exception leaves the action.
                    var startDate = DateTime.ParseExact(report.StartDate, "yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.CurrentCulture);
                    var endDate = DateTime.ParseExact(report.EndDate, "yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.CurrentCulture);

                    // Takes the first execution, in the order the service returns them, that
                    // started at or after this occurrence's start date.
                    var executions = result.Executions.FirstOrDefault(r => startDate <= r.ExecutionStartedAt);

                    if (executions != null)
                    {
                        // An end time wins over a failure time, so an execution that has both
                        // shows as ended; with neither it shows as started.
                        if (executions.ExecutionEndedAt.HasValue)
                        {
                            return Ok(new ResourceColor { Id = result.Id, Color = "#44BA09" });//execution ended
                        }

                        if (executions.ExecutionFailedAt.HasValue)
                        {
                            return Ok(new ResourceColor { Id = result.Id, Color = "#BA0000" });//execution Failed
                        }

                        if (!executions.ExecutionEndedAt.HasValue && !executions.ExecutionFailedAt.HasValue)
                        {
                            return Ok(new ResourceColor { Id = result.Id, Color = "#F0D527" });//execution Started
                        }
                    }

                    return Ok(new ResourceColor { Id = result.Id, Color = "#0AB6D1" });//Scheduled, waiting for execution
                }
            }

            return Ok();
        }

        /// <summary>
        /// Any exception, from JSON parsing, validation, the assignment lookup or the injection
        /// checks, is logged and returned as a 400 response carrying its message.
        /// </summary>
        [Authorize(Roles = "Admin,Scheduler")]
        [HttpPost, ValidateAntiForgeryToken]
        public IActionResult AddReportSchedule(string values)
        {
            try
            {
                var schedule = JsonConvert.DeserializeObject<ReportScheduleViewModel>(values); // converting object from text
                // UserId is set from the claims before validation, because ValidateSchedule
                // rejects a schedule without one and the posted JSON cannot choose another user.
                schedule.UserId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
                ValidateSchedule(schedule);

                //assignment report from connection profile
                var reportAssignment = GetScheduleReportAssignment(schedule.AssignmentId);

                if (String.IsNullOrWhiteSpace(schedule.ReportName))
                {
                    //set the report name if none was provided
                    schedule.ReportName = reportAssignment.Name;
                }

                IEnumerable<Parameter> parametersList = null;

                //checking if is there any parameter
                if (!string.IsNullOrEmpty(schedule.ParametersJSON))
                {
                    var parameters = JsonConvert.DeserializeObject<ParameterViewModel[]>(schedule.ParametersJSON);

                    if (parameters != null && parameters.Any())
                    {
                        // The first scan covers the values as the user posted them, before any
                        // default values are resolved.
                        if (ValidateSQLInjection(parameters, schedule.ReportName, schedule.UserId))
                        {
                            throw new ArgumentException("One of parameters contains forbidden value or statement!");
                        }

                        // The report's parameter list is built from the submitted values, then
                        // default values are resolved from queries for parameters that were hidden
                        // in the wizard.
                        parametersList = parametersService.UpdateParametersValues(schedule.ReportName, parameters);
                        parametersList = ResolveSchedulingDefaultValues(schedule.AssignmentId, parametersList);
                        // Copying the resolved values back into the posted view models lets the
                        // second scan also check values that came from default queries.
                        SyncResolvedSchedulingValues(parameters, parametersList);

                        if (ValidateSQLInjection(parameters, schedule.ReportName, schedule.UserId))
                        {
                            throw new ArgumentException("One of parameters contains forbidden value or statement!");
                        }
                    }
                }

                // When no parameters were posted and the action is not a download, the stored
                // defaults are used, but only if the report has parameters and none of them would
                // have been shown in the wizard; otherwise parametersList stays null.
                if (parametersList == null && !IsDownloadSchedule(schedule.ActionType))
                {
                    parametersList = GetAllDisabledSchedulingDefaultParameters(reportAssignment);
                }

                var result = reportSchedulesService.AddAsync(schedule, parametersList)
                    .GetAwaiter().GetResult();

                if (result.Succeeded)
                {
                    return Ok();
                }
                else
                {
                    return BadRequest(result.Message);
                }

            }
            catch (Exception ex)
            {
                logger.LogApplication(ex, $"Error (Scheduler) : ReportsController | {ex.Message}", new LogAction { ApplicationType = "WebReports", UserId = User?.FindFirstValue(ClaimTypes.NameIdentifier), ErrorType = "Error" });
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// assignmentId arrives from the page as text; "12" is looked up as assignment 12, while
        /// "12a" or null throws an ArgumentException.
        /// </summary>
        private ReportItem GetScheduleReportAssignment(string assignmentId)
        {
            //this is array is sended from js as string and must be converted to int,
            if (!int.TryParse(assignmentId, out int reportId))
            {
                throw new ArgumentException("Invalid scheduled task assignment report");
            }

            var reportAssignment = availableReports.GetReportAssignments(reportId);

            if (reportAssignment == null)
            {
                throw new ArgumentNullException("report");
            }

            return reportAssignment;
        }

        /// <summary>
        /// Returns null when the report has no parameters or when any of them would have been shown
        /// in the wizard, since then the posted values decide; otherwise every parameter is filled
        /// from its stored default.
        /// </summary>
        private IEnumerable<Parameter> GetAllDisabledSchedulingDefaultParameters(ReportItem reportAssignment)
        {
            var parameters = GetSchedulingParameters(reportAssignment).ToList();

            if (!parameters.Any())
            {
                return null;
            }

            if (HasSchedulingVisibleParameters(reportAssignment, parameters))
            {
                return null;
            }

            foreach (var parameter in parameters)
            {
                ApplyStoredSchedulingDefaultValue(parameter);
            }

            return parameters;
        }

        private IEnumerable<Parameter> GetSchedulingParameters(ReportItem reportAssignment)
        {
            if (reportAssignment == null || string.IsNullOrWhiteSpace(reportAssignment.Name))
            {
                return Enumerable.Empty<Parameter>();
            }

            // The service result is ordered by Order; a null result gives an empty list.
            return parametersService.GetParameters(reportAssignment.Name)
                .GetAwaiter().GetResult()?
                .OrderBy(p => p.Order)
                .ToList() ?? Enumerable.Empty<Parameter>();
        }

        /// <summary>
        /// True when at least one parameter would have been enabled in the wizard; each check can
        /// send an EnabledByExpression query to the assignment's connection.
        /// </summary>
        private bool HasSchedulingVisibleParameters(ReportItem reportAssignment, IEnumerable<Parameter> parameters)
        {
            if (reportAssignment == null || parameters == null)
            {
                return false;
            }

            var parameterList = parameters.ToList();

            return parameterList.Any(parameter =>
                WasParameterAvailableInSchedulerWizard(parameter, parameterList, reportAssignment.ConnectionId));
        }

        /// <summary>
        /// Matches "Download" anywhere in the text and ignores case, so "Download" and "Download
        /// For Role" count but "Queue For Role" does not.
        /// </summary>
        private static bool IsDownloadSchedule(string actionType)
        {
            return !string.IsNullOrWhiteSpace(actionType)
                && actionType.IndexOf("Download", StringComparison.InvariantCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// Sets Value from the stored DefaultValue, falls back to DefaultQueryValue when that gives
        /// nothing, and then sets QueryValue to DefaultQueryValue or, without one, to the dynamic
        /// values built from the new Value.
        /// </summary>
        private static void ApplyStoredSchedulingDefaultValue(Parameter parameter)
        {
            if (parameter == null)
            {
                return;
            }

            parameter.Value = GetStoredSchedulingDefaultValue(parameter);

            if (string.IsNullOrWhiteSpace(parameter.Value) && !string.IsNullOrWhiteSpace(parameter.DefaultQueryValue))
            {
                parameter.Value = GetStoredSchedulingDefaultValue(parameter, parameter.DefaultQueryValue);
            }

            parameter.QueryValue = !string.IsNullOrWhiteSpace(parameter.DefaultQueryValue)
                ? parameter.DefaultQueryValue
                : parameter.GetDynamicValues();
        }

        /// <summary>
        /// Turns a stored default into a schedule value; with Type "IN", DefaultValue "('A','B')"
        /// and ObjectIdentifier "'", the result is "A|,|B", and a non-IN value "'X'" becomes "X".
        /// </summary>
        private static string GetStoredSchedulingDefaultValue(Parameter parameter, string defaultValue = null)
        {
            // An explicit defaultValue argument takes the place of the parameter's own
            // DefaultValue.
            defaultValue ??= parameter?.DefaultValue;

            if (parameter == null || string.IsNullOrWhiteSpace(defaultValue))
            {
                return null;
            }

            switch (parameter.Type)
            {
                case "IN":
                case "IN No Parenthesis":
                    var multiValues = GetStoredSchedulingDefaultListValues(parameter, defaultValue).ToList();

                    // A list that yields no items, such as "()", falls back to the whole value
                    // with the identifier stripped, so "()" is returned as it is.
                    if (!multiValues.Any())
                    {
                        return StripStoredSchedulingDefaultIdentifier(parameter, defaultValue);
                    }

                    return string.Join("|,|", multiValues);
                default:
                    return StripStoredSchedulingDefaultIdentifier(parameter, defaultValue);
            }
        }

        private static IEnumerable<string> GetStoredSchedulingDefaultListValues(Parameter parameter, string sourceDefaultValue)
        {
            var trimmedValue = sourceDefaultValue?.Trim();

            if (string.IsNullOrWhiteSpace(trimmedValue))
            {
                return Enumerable.Empty<string>();
            }

            // One pair of outer brackets is removed before splitting, so "(A,B)" becomes "A,B".
            if (trimmedValue.StartsWith("(") && trimmedValue.EndsWith(")") && trimmedValue.Length > 1)
            {
                trimmedValue = trimmedValue.Substring(1, trimmedValue.Length - 2);
            }

            // The "|,|" separator is used when it is present, so items that contain a plain comma
            // are kept whole; otherwise the value is split on commas.
            var separator = trimmedValue.Contains("|,|") ? "|,|" : ",";

            return trimmedValue
                .Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries)
                .Select(value => StripStoredSchedulingDefaultIdentifier(parameter, value.Trim()))
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .ToList();
        }

        /// <summary>
        /// Removes every occurrence of ObjectIdentifier anywhere in the value, not only at the
        /// ends; with "'" as identifier, "'O'Neil'" becomes "ONeil".
        /// </summary>
        private static string StripStoredSchedulingDefaultIdentifier(Parameter parameter, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            if (string.IsNullOrEmpty(parameter.ObjectIdentifier))
            {
                return value;
            }

            return value.Replace(parameter.ObjectIdentifier, string.Empty);
        }

        /// <summary>
        /// Returns the parameters ordered by Order; when the assignment id is not numeric, the
        /// assignment has no connection, or no parameter qualifies, they come back without any
        /// query being run.
        /// </summary>
        private IEnumerable<Parameter> ResolveSchedulingDefaultValues(string assignmentId, IEnumerable<Parameter> parameters)
        {
            if (parameters == null)
            {
                return null;
            }

            var resolvedParameters = parameters.OrderBy(p => p.Order).ToList();

            if (!int.TryParse(assignmentId, out int reportAssignmentId))
            {
                return resolvedParameters;
            }

            var reportAssignment = availableReports.GetReportAssignments(reportAssignmentId);
            if (string.IsNullOrWhiteSpace(reportAssignment?.ConnectionId))
            {
                return resolvedParameters;
            }

            if (!resolvedParameters.Any(p => ShouldProcessSchedulingDefaultValue(p, resolvedParameters, reportAssignment.ConnectionId)))
            {
                return resolvedParameters;
            }

            // Parameters are handled in Order, and each resolved one gets a new QueryValue, so a
            // later parameter's default query uses the values already resolved before it.
            foreach (var parameter in resolvedParameters)
            {
                if (!ShouldProcessSchedulingDefaultValue(parameter, resolvedParameters, reportAssignment.ConnectionId))
                {
                    continue;
                }

                var defaultValueQuery = BuildSchedulingDefaultValueQuery(parameter, resolvedParameters);

                if (string.IsNullOrWhiteSpace(defaultValueQuery))
                {
                    continue;
                }

                // The built query runs on the assignment's connection; the parameter name is
                // passed with every "?" removed.
                var defaultValues = parametersService.GetDynamicQueryParameters(
                        reportAssignment.ConnectionId,
                        defaultValueQuery,
                        parameter.RedactQuery,
                        parameter.Name.Replace("?", ""))
                    .ToList();

                ApplyResolvedSchedulingDefaultValue(parameter, defaultValues);
            }

            return resolvedParameters;
        }

        /// <summary>
        /// Matches the resolved parameters to the posted ones by ClientId with an exact comparison;
        /// posted parameters without a match keep their values.
        /// </summary>
        private static void SyncResolvedSchedulingValues(ParameterViewModel[] viewParameters, IEnumerable<Parameter> parameters)
        {
            if (viewParameters == null || parameters == null)
            {
                return;
            }

            foreach (var viewParameter in viewParameters)
            {
                var resolvedParameter = parameters.FirstOrDefault(p =>
                    p.ClientId().Equals(viewParameter.ClientId, StringComparison.InvariantCulture));

                if (resolvedParameter == null)
                {
                    continue;
                }

                viewParameter.Value = resolvedParameter.Value;
                viewParameter.DefaultValue = resolvedParameter.DefaultValue;
                viewParameter.IsDynamicDefault = resolvedParameter.DynamicDefaultValue;
                viewParameter.UseQueryDefaultValueForScheduling = resolvedParameter.UseQueryDefaultValueForScheduling;
            }
        }

        /// <summary>
        /// A parameter qualifies only when it has a dynamic default marked for scheduling, would
        /// have been hidden in the wizard, and has a non-blank DefaultValue to run as a query.
        /// </summary>
        private bool ShouldProcessSchedulingDefaultValue(
            Parameter parameter,
            IEnumerable<Parameter> parameters,
            string connectionId)
        {
            return parameter != null
                && parameter.DynamicDefaultValue
                && parameter.UseQueryDefaultValueForScheduling
                && !WasParameterAvailableInSchedulerWizard(parameter, parameters, connectionId)
                && !string.IsNullOrWhiteSpace(parameter.DefaultValue);
        }

        /// <summary>
        /// Starts from Enabled; a non-blank EnabledByExpression replaces that value, even turning a
        /// disabled parameter on, and a ByParameter condition can then only turn it off.
        /// </summary>
        private bool WasParameterAvailableInSchedulerWizard(
            Parameter parameter,
            IEnumerable<Parameter> parameters,
            string connectionId)
        {
            if (parameter == null)
            {
                return false;
            }

            var enabled = parameter.Enabled;

            if (!string.IsNullOrWhiteSpace(parameter.EnabledByExpression))
            {
                enabled = EvaluateEnabledByExpression(parameter, connectionId);
            }

            if (!string.IsNullOrWhiteSpace(parameter.ByParameter))
            {
                enabled = enabled && EvaluateEnabledByParameter(parameter, parameters);
            }

            return enabled;
        }

        /// <summary>
        /// Reads the first cell of the first row: "2" gives true, "0.0" gives false, "True" gives
        /// true; text that is neither numeric nor boolean, an empty result or any query error gives
        /// false.
        /// </summary>
        private bool EvaluateEnabledByExpression(Parameter parameter, string connectionId)
        {
            try
            {
                var expressionValue = queryService.SendQuery(
                    connectionId,
                    parameter.EnabledByExpression,
                    false,
                    null,
                    "Dynamic query for the parameter: " + parameter.CleanName() + ". ",
                    false);

                if (expressionValue != null && expressionValue.Rows.Count > 0)
                {
                    var enabledValue = expressionValue.Rows[0].ItemArray[0].ToString().Trim();
                    return decimal.TryParse(enabledValue, out var numericValue) ? numericValue != 0 : Convert.ToBoolean(enabledValue);
                }
            }
            catch
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Finds the controlling parameter by its clean name with a case-sensitive comparison; a
        /// missing one gives false.
        /// </summary>
        private static bool EvaluateEnabledByParameter(Parameter parameter, IEnumerable<Parameter> parameters)
        {
            if (parameter == null || string.IsNullOrWhiteSpace(parameter.ByParameter))
            {
                return false;
            }

            var sourceParameter = parameters?.FirstOrDefault(p =>
                p != null && p.CleanName().Equals(parameter.ByParameter, StringComparison.InvariantCulture));

            if (sourceParameter == null)
            {
                return false;
            }

            // The controlling parameter's QueryValue is used, or its dynamic values when that is
            // blank, and it must match this parameter's ParameterValue exactly.
            var sourceValue = sourceParameter.QueryValue;

            if (string.IsNullOrWhiteSpace(sourceValue))
            {
                sourceValue = sourceParameter.GetDynamicValues();
            }

            return string.Equals(parameter.ParameterValue, sourceValue, StringComparison.Ordinal);
        }

        private static string BuildSchedulingDefaultValueQuery(Parameter currentParameter, IEnumerable<Parameter> parameters)
        {
            // DefaultValue is non-blank here because ShouldProcessSchedulingDefaultValue checks it
            // before the query is built.
            var query = currentParameter.DefaultValue;

            foreach (var parameterMap in parameters.OrderBy(p => p.Order))
            {
                if (parameterMap == null || ReferenceEquals(parameterMap, currentParameter) || string.IsNullOrWhiteSpace(parameterMap.Name))
                {
                    continue;
                }

                if (!query.Contains(parameterMap.Name))
                {
                    continue;
                }

                if (parameterMap.AllowSuppressSQL)
                {
                    // When the value equals the suppress value, the name is removed and the rest
                    // of this loop step is skipped, so the SQL statement is never put in.
                    if (parameterMap.QueryValue == parameterMap.SuppressValue)
                    {
                        query = query.Replace(parameterMap.Name, string.Empty);
                        continue;
                    }

                    query = query.Replace(parameterMap.Name, parameterMap.SQLStatement);
                }

                // This second replacement also fills any copy of the name that the inserted
                // SQLStatement brought into the query.
                if (!string.IsNullOrWhiteSpace(parameterMap.QueryValue))
                {
                    query = query.Replace(parameterMap.Name, parameterMap.QueryValue);
                }
            }

            return query;
        }

        /// <summary>
        /// An empty query result leaves the parameter unchanged; otherwise IN types join all
        /// non-blank values, so rows "A", "" and "B" give "A|,|B", and other types take the first
        /// row's value.
        /// </summary>
        private static void ApplyResolvedSchedulingDefaultValue(Parameter parameter, IList<ParameterValue> values)
        {
            if (parameter == null || values == null || values.Count == 0)
            {
                return;
            }

            switch (parameter.Type)
            {
                case "IN":
                case "IN No Parenthesis":
                    var multiValues = values.Select(v => v?.Value).Where(v => !string.IsNullOrWhiteSpace(v)).ToList();

                    if (!multiValues.Any())
                    {
                        return;
                    }

                    parameter.Value = string.Join("|,|", multiValues);
                    break;
                default:
                    var singleValue = values.FirstOrDefault()?.Value;

                    if (string.IsNullOrWhiteSpace(singleValue))
                    {
                        return;
                    }

                    parameter.Value = singleValue;
                    break;
            }
            // QueryValue is rebuilt from the new Value, and later parameters read it when their
            // own queries are built.
            parameter.QueryValue = parameter.GetDynamicValues();
        }

        /// <summary>
        /// Scan the parameters for SQL injection
        /// </summary>
        /// <param name="viewParameters"></param>
        /// <param name="reportName"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        private bool ValidateSQLInjection(ParameterViewModel[] viewParameters, string reportName, string userId)
        {
            if (viewParameters == null || !viewParameters.Any())
            {
                return false;
            }

            foreach (var viewParameter in viewParameters)
            {

                //Check for SQL injection
                var xssValidate = viewParameter.Value.SQLInjectionDetected();
                if (xssValidate.found)
                {
                    // internal placeholder values are allowed
                    var upperValue = viewParameter.Value.ToString().ToUpper();
                    // These four placeholder values are accepted even when the scan flags them,
                    // compared without regard to case.
                    if (upperValue == "@WREXPORTTYPE" || upperValue == "@WRHOSTNAME" || upperValue == "@WRCONNECTIONPROFILE" || upperValue == "@WRREPORTNAME")
                    {
                        continue;
                    }

                    // some parameter values are added internally, they are not check if they are modified
                    if(viewParameter.IsDynamicDefault)
                    {
                        var defaultValue = viewParameter.DefaultValue.ToString();
                        var checkForModification  = viewParameter.Value.ToString();

                        //if they are equal they are not modified (No need to test for SQL injection)
                        if (defaultValue == checkForModification)
                        {
                            continue;
                        }

                        logger.LogApplication($"{nameof(ReportsController)} | SQL Injection detected: Report: {reportName}, Parameter: {viewParameter.Name}, {xssValidate.Message}", "Executions", null, userId, 0, null, 422);
                        return true;
                    }

                    logger.LogApplication($"{nameof(ReportsController)} | SQL Injection detected: Report: {reportName}, Parameter: {viewParameter.Name}, {xssValidate.Message}", "Executions", null, userId, 0, null, 423);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure throws, so a schedule missing both its
        /// name and its dates reports only the name.
        /// </summary>
        private static void ValidateSchedule(ReportScheduleViewModel schedule)
        {
            if (string.IsNullOrEmpty(schedule.Text))
            {
                throw new ArgumentNullException($"{nameof(schedule.Text)}", "Please provide scheduled task name");
            }
            else if (string.IsNullOrEmpty(schedule.StartDate))
            {
                throw new ArgumentNullException($"{nameof(schedule.StartDate)}", "Please provide scheduled task start date");
            }
            else if (string.IsNullOrEmpty(schedule.EndDate))
            {
                throw new ArgumentNullException($"{nameof(schedule.EndDate)}", "Please provide scheduled task end date");
            }

            //trying parse: converting date
            // Sets the provided sramp (which may be any Kind) to UTC (SchedulerStorage will save the offset of the dates in the database).
            // This needs to be done becausuch the client side (Scheduler) is showing the right converted dates using the browser offset
            // but the JS client and the server are actually sending the UTC Dates.
            if (!DateTimeOffset.TryParseExact(schedule.StartDate, new[] { "O", "yyyy-MM-dd'T'HH:mm:ss.fff'Z'" }, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsedStartDate))
            {
                throw new FormatException($"Invalid start date format: '{schedule.StartDate}'");
            }
            if (!DateTimeOffset.TryParseExact(schedule.EndDate, new[] { "O", "yyyy-MM-dd'T'HH:mm:ss.fff'Z'" }, CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsedEndDate))
            {
                throw new FormatException($"Invalid end date format: '{schedule.EndDate}'");
            }

            // Equal start and end times are rejected as well, so a schedule needs a length above
            // zero.
            if (parsedStartDate >= parsedEndDate)
            {
                throw new ArgumentException("Scheduled task end date must be later than start date");
            }

            if (string.IsNullOrEmpty(schedule.AssignmentId))
            {
                throw new ArgumentNullException($"{nameof(schedule.AssignmentId)}", "Please provide scheduled task assignment report");
            }

            if (string.IsNullOrEmpty(schedule.ActionType))
            {
                throw new ArgumentNullException($"{nameof(schedule.ActionType)}", "Please provide scheduled task action type");
            }

            if (string.IsNullOrEmpty(schedule.UserId))
            {
                throw new ArgumentNullException($"{nameof(schedule.UserId)}", "UserId is required");
            }
        }


        [Authorize(Roles = "Admin,Scheduler")]
        [HttpPost, ValidateAntiForgeryToken]
        public IActionResult Delete(int key)
        {
            // Admins may delete every schedule, other users only their own, as the calendar lists them.
            if (!reportSchedulesService.GetSchedulesAsync(User?.FindFirstValue(ClaimTypes.NameIdentifier)).GetAwaiter().GetResult().Any(s => s.Id == key))
            {
                return BadRequest("Schedule not found");
            }
            // A failed delete returns the first error text from the result.
            var query = reportSchedulesService.Delete(key);

            if (query.Succeeded)
            {
                return Ok();
            }
            else
            {
                return BadRequest(query.Errors[0]);
            }
        }

        [Authorize(Roles = "Admin,Scheduler")]
        [HttpPost, ValidateAntiForgeryToken]
        public async Task<object> GetScheduledReports(DataSourceLoadOptions loadOptions)
        {
            var list = await reportSchedulesService.GetSchedulesAsync(User?.FindFirstValue(ClaimTypes.NameIdentifier));

            return DataSourceLoader.Load(list, loadOptions);
        }

        /// <summary>
        /// Returns the assignments with role rows included, as plain JSON, without the Type merging
        /// done in GetReportItems.
        /// </summary>
        [HttpGet]
        public object GetReportsForSchedule(DataSourceLoadOptions loadOptions)
        {
            var userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);

            IEnumerable<ReportItem> list = new List<ReportItem>();
            if (httpContext.IsAdmin())
                list = availableReports.GetAllReportsAssignments(true).ToList();
            else
                list = availableReports.GetReportsAssignmentsAsync(userId,true).GetAwaiter().GetResult().ToList();

            return Json(list);
        }

        /// <summary>
        /// A key that is not a number throws a FormatException from Convert.ToInt32; an empty key
        /// or an unknown assignment returns an empty list.
        /// </summary>
        [HttpGet]
        public object GetReportActionType(string key)
        {
            List<Item> actionTypes = new List<Item>();

            if (!string.IsNullOrEmpty(key))
            {
                var reportItem = availableReports.GetReportAssignments(Convert.ToInt32(key));

                if (reportItem != null)
                {
                    actionTypes.Add(new Item { Id = "Queue", Value = "Queue" });

                    // A user with only the RoleAdmin role on a "Finished Report" gets Queue,
                    // Download and Download For Role, but not Queue For Role, which also needs the
                    // Queue role.
                    if (httpContext.IsAdmin() || (httpContext.IsInRole("Queue") && httpContext.IsInRole("RoleAdmin")))
                    {
                        actionTypes.Add(new Item { Id = "Queue For Role", Value = "Queue For Role" });
                    }

                    if (reportItem.Type == "Finished Report")
                    {
                        actionTypes.Add(new Item { Id = "Download", Value = "Download" });

                        if (httpContext.IsAdmin() || httpContext.IsInRole("RoleAdmin"))
                        {
                            actionTypes.Add(new Item { Id = "Download For Role", Value = "Download For Role" });
                        }
                    }
                }
            }

            return Json(actionTypes);
        }

        /// <summary>
        /// Download actions return true without loading the parameters; otherwise the answer is
        /// whether any parameter would be shown in the wizard, and any error is logged and answered
        /// with false.
        /// </summary>
        public async Task<IActionResult> HasParameters(string key, string actionType)
        {
            try
            {
                var report = GetScheduleReportAssignment(key);

                if (IsDownloadSchedule(actionType))
                {
                    return Ok(true);
                }

                var parameters = (await parametersService
                        .GetParameters(report.Name)
                        .ConfigureAwait(false))?
                    .OrderBy(p => p.Order).ToList() ?? new List<Parameter>();

                // WAS MADE TO SKIP THE PARAMETERS WITH VALUES IN MIND
                return Ok(HasSchedulingVisibleParameters(report, parameters));
            }
            catch (Exception ex)
            {
                logger.LogApplication(ex, $"Error : ReportsController | {ex.Message}", new LogAction { ApplicationType = "WebReports", UserId = User?.FindFirstValue(ClaimTypes.NameIdentifier), ErrorType = "Error" });
            }

            return Ok(false);
        }
        #endregion

        #region Database connection profile private

        /// <summary>
        /// Users without private connections are sent back to the report list.
        /// </summary>
        public async Task<IActionResult> PrivateConnections()
        {
            bool hasPrivateConnection;
                hasPrivateConnection = await connectionProfileService.UserHasPrivateConnectionsAsync(User?.FindFirstValue(ClaimTypes.NameIdentifier));

            if (!hasPrivateConnection)
            {
                return RedirectToAction("Index");
            }

            ViewData["HasPrivateConnection"] = hasPrivateConnection;
            return View();
        }

        /// <summary>
        /// Only the calling user's private connections are loaded, so the grid never holds another
        /// user's entries.
        /// </summary>
        [HttpPost, ValidateAntiForgeryToken]
        public object GetPrivateConnections(DataSourceLoadOptions loadOptions)
        {
            IEnumerable<ConnectionPrivateViewModel> list;

            list = connectionProfileService.GetUserPrivateConnectionsAsync(User?.FindFirstValue(ClaimTypes.NameIdentifier)).GetAwaiter().GetResult();

            return DataSourceLoader.Load(list, loadOptions);
        }

        /// <summary>
        /// Deletes only when the key is positive and belongs to one of the caller's private
        /// connections; any other key is ignored without an error, and a successful delete is
        /// logged with code 171.
        /// </summary>
        [HttpPost, HttpDelete, ValidateAntiForgeryToken]
        public void DeleteConnectionPrivate(int key)
        {
            if (key > 0 && connectionProfileService.GetUserPrivateConnectionsAsync(User?.FindFirstValue(ClaimTypes.NameIdentifier)).GetAwaiter().GetResult().Any(c => c.Id == key))
            {
                connectionProfileService.DeleteConnectionPrivate(key);
                logger.LogApplication($"{nameof(ReportsController)} | deleted connection private: {key}", "WebReports", null, User?.FindFirstValue(ClaimTypes.NameIdentifier), 0, null, 171);
            }
        }

        [HttpPost, ValidateAntiForgeryToken]
        public IActionResult UpdateConnectionPrivate(int key, string values)
        {
            try
            {
                // A null values string, or one that deserializes to null, throws here and ends as
                // a 400 with the exception message.
                var model = JsonConvert.DeserializeObject<ConnectionPrivateViewModel>(values);

                if (String.IsNullOrEmpty(model.Password) || String.IsNullOrEmpty(model.UserName))
                {
                    throw new Exception("User Name and Password are required!");
                }

                // UserId is always taken from the claims, so the posted JSON cannot update another
                // user's private connection.
                model.UserId = User?.FindFirstValue(ClaimTypes.NameIdentifier);

                connectionProfileService.UpdateConnectionPrivate(model.UserId, model.ConnectionProfileId, model.UserName, model.Password);
                logger.LogApplication($"ReportsController | Updated connection private: {model.ConnectionName}", "WebReports", null, User?.FindFirstValue(ClaimTypes.NameIdentifier), 0, null, 172);


                return Ok();
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Loads the profile named in the model and opens and closes a connection of the matching
        /// type; reaching Ok means the connection worked, and any exception is logged with code 66
        /// and returned as status 422 with its message.
        /// </summary>
        [HttpPost, ValidateAntiForgeryToken]
        public IActionResult TestConnectionPrivate(ConnectionPrivateViewModel model)
        {
            try
            {
                var ConnectionProfile = connectionProfileService.GetConnectionProfile(model.ConnectionName);

                if (ConnectionProfile.ConnectionType == "SQL Client")
                {
                    MSSQL con = new MSSQL(); //set a new connection (MS SQL Server)

                    con.UserName = ConnectionProfile.UserName;
                    con.Password = ConnectionProfile.Password;
                    con.Database = ConnectionProfile.Database;
                    con.Server = ConnectionProfile.Server;
                    con.Trusted = ConnectionProfile.TrustedConnection;

                    con.Encrypted = ConnectionProfile.Encrypted;
                    con.TrustServerCertificate = ConnectionProfile.TrustServerCertificate;

                    // Convert.ToBoolean returns false for a missing section value, so the server
                    // is replaced by ResolveIP only when ResolveIP is set to a true value; the
                    // Snowflake, DeepSee and RevQ branches never do this.
                    if (Convert.ToBoolean(configuration.GetSection("ResolveIP").Value))
                        con.Server = connectionProfileService.ResolveIP(ConnectionProfile);

                    con.Open();
                    con.Close();

                    return Ok();
                }
                else if (ConnectionProfile.ConnectionType == "MySQL")
                {
                    Katabat con = new Katabat(); //set a new connection (MySQL)
                    con.UserName = ConnectionProfile.UserName;
                    con.Password = ConnectionProfile.Password;
                    con.Database = ConnectionProfile.Database;
                    con.Server = ConnectionProfile.Server;
                    con.Trusted = ConnectionProfile.TrustedConnection;

                    if (Convert.ToBoolean(configuration.GetSection("ResolveIP").Value))
                        con.Server = connectionProfileService.ResolveIP(ConnectionProfile);


                    con.Open();
                    con.Close();
                    return Ok();
                }
                else if (ConnectionProfile.ConnectionType == "InterSystems IRIS")
                {
                    IRIS con = new IRIS(); //set a new connection (InterSystems IRIS)

                    con.UserName = ConnectionProfile.UserName;
                    con.Password = ConnectionProfile.Password;

                    con.Database = ConnectionProfile.Database;
                    con.Server = ConnectionProfile.Server;
                    con.TLSSSL = ConnectionProfile.TLSSL;

                    if (Convert.ToBoolean(configuration.GetSection("ResolveIP").Value))
                        con.Server = connectionProfileService.ResolveIP(ConnectionProfile);

                    con.Open();
                    con.Close();

                    return Ok();
                }
                else if (ConnectionProfile.ConnectionType == "InterSystems Caché")
                {
                    CACHE con = new CACHE();

                    con.UserName = ConnectionProfile.UserName;
                    con.Password = ConnectionProfile.Password;
                    con.Database = ConnectionProfile.Database;
                    con.Server = ConnectionProfile.Server;
                    con.TLSSSL = ConnectionProfile.TLSSL;

                    if (Convert.ToBoolean(configuration.GetSection("ResolveIP").Value))
                        con.Server = connectionProfileService.ResolveIP(ConnectionProfile);

                    con.Open();
                    con.Close();

                    return Ok();
                }
                else if (ConnectionProfile.ConnectionType == "Rocket U2")
                {
                    RocketU2 con = new RocketU2();

                    con.UserName = ConnectionProfile.UserName;
                    con.Password = ConnectionProfile.Password;
                    con.Database = ConnectionProfile.Database;
                    con.Server = ConnectionProfile.Server;
                    con.TLSSSL = ConnectionProfile.TLSSL;

                    if (Convert.ToBoolean(configuration.GetSection("ResolveIP").Value))
                        con.Server = connectionProfileService.ResolveIP(ConnectionProfile);

                    con.Open();
                    con.Close();

                    return Ok();
                }
                else if (ConnectionProfile.ConnectionType == "Select Platform")
                {
                    SelectPlatform con = new SelectPlatform();

                    con.UserName = ConnectionProfile.UserName;
                    con.Password = ConnectionProfile.Password;
                    con.DSN = ConnectionProfile.DSN;
                    con.Server = ConnectionProfile.Server;

                    if (Convert.ToBoolean(configuration.GetSection("ResolveIP").Value))
                        con.Server = connectionProfileService.ResolveIP(ConnectionProfile);

                    con.Open();
                    con.Close();

                    return Ok();
                }
                else if (ConnectionProfile.ConnectionType == "Standard ODBC")
                {
                    StandardODBC con = new StandardODBC();

                    con.UserName = ConnectionProfile.UserName;
                    con.Password = ConnectionProfile.Password;
                    con.DSN = ConnectionProfile.DSN;
                    con.Server = ConnectionProfile.Server;

                    if (Convert.ToBoolean(configuration.GetSection("ResolveIP").Value))
                        con.Server = connectionProfileService.ResolveIP(ConnectionProfile);

                    con.Open();
                    con.Close();

                    return Ok();
                }
                else if (ConnectionProfile.ConnectionType == "Snowflake")
                {
                    SnowflakeCon con = new SnowflakeCon();

                    con.UserName = ConnectionProfile.UserName;
                    con.Password = ConnectionProfile.Password;
                    con.Database = ConnectionProfile.Database;
                    con.Server = ConnectionProfile.Server;

                    con.Open();
                    con.Close();

                    return Ok();
                }
                else if (ConnectionProfile.ConnectionType == "InterSystems DeepSee" || ConnectionProfile.ConnectionType == "InterSystems IRIS BI")
                {
                    DeepSee con = new DeepSee();

                    con.UserName = ConnectionProfile.UserName;
                    con.Password = ConnectionProfile.Password;

                    // Server and "Info/Cubes" are joined without a separator, so the profile's
                    // server must end with a slash; GetResponse throws for a non-success status,
                    // which is how this test fails.
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ConnectionProfile.Server+ "Info/Cubes");
                    request.Method = "POST";
                    request.Headers.Add(HttpRequestHeader.Authorization, "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(ConnectionProfile.UserName + ":" + ConnectionProfile.Password)));

                    // The posted text is fixed, and the response body is read and then ignored;
                    // only the status decides the outcome.
                    string dataStr = "This is a test that posts this string to a Web server.";

                    byte[] byteArray = Encoding.UTF8.GetBytes(dataStr);

                    request.ContentType = "application/x-www-form-urlencoded";

                    request.ContentLength = byteArray.Length;

                    Stream dataStream = request.GetRequestStream();
                    dataStream.Write(byteArray, 0, byteArray.Length);

                    dataStream.Close();
                    WebResponse response = request.GetResponse();

                    dataStream = response.GetResponseStream();
                    StreamReader reader = new StreamReader(dataStream);

                    string responseFromServer = reader.ReadToEnd();

                    reader.Close();
                    dataStream.Close();
                    response.Close();

                    return Ok();
                }
                else if (ConnectionProfile.ConnectionType == "RevQ SaaS")
                {
                    RevQ con = new RevQ();

                    con.UserName = ConnectionProfile.UserName;
                    con.Password = ConnectionProfile.Password;
                    con.DSN = ConnectionProfile.Organization;
                    con.Server = ConnectionProfile.Server;

                    // This branch reports failure through the result status rather than an
                    // exception and returns status 422 with the service's message.
                    con.ChangeUrl(ConnectionProfile.Server);

                    var revQResult = con.TestCredentials(ConnectionProfile.UserName, ConnectionProfile.Password, ConnectionProfile.Organization);

                    if (revQResult.Status == RevQStatusCode.Success)
                    {
                        return Ok();
                    }
                    else
                    {
                        return StatusCode(422, revQResult.Message);
                    }
                }
                else
                {
                    // Connection type names are matched exactly, so any other spelling lands here
                    // and ends as status 422 through the catch below.
                    throw new NotSupportedException($"Connection type '{ConnectionProfile.ConnectionType}' is not supported");
                }
            }
            catch (Exception ex)
            {
                logger.LogApplication($"{nameof(NorvaVel.Reports.Web.Controllers.ConnectionProfilesController)} | Error testing connection: {ex}",
                    "WebReports", null, User?.FindFirstValue(ClaimTypes.NameIdentifier), 0, null, 66);
                return StatusCode(422, ex.Message);
            }
        }

        #endregion
    }
}
