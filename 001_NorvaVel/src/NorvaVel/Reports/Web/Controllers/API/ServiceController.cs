/*
 * Exposes an authorized JSON API under api/Service. Callers who hold the identity role "API" can
 * use it to publish and delete reports, manage report assignments, defined fields, roles and
 * users, and list connections, roles, users and completed reports. Each action first loads the
 * caller from the NameIdentifier claim through UserManager and checks the API role. If that check
 * fails, the action logs it and returns early, most often with a "Missing role: API" marker in its
 * own return type. Past that gate, actions either read and change WebReportsDatabaseContext
 * directly or hand work to the injected management, available-reports, defined-field and
 * data-storage services. Each async call is blocked on with GetAwaiter().GetResult() or .Result.
 */
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.API;
using NorvaVel.Reports.Core.Models.DataService;
using NorvaVel.Reports.Core.Models.Options;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Database.Entities;
using NorvaVel.Reports.Services;
using NorvaVel.Reports.Web;
using NorvaVel.Reports.Web.Extensions;
using NorvaVel.Reports.Web.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;

namespace NorvaVel.Reports.Web.Controllers.API
{
    /// <summary>
    /// [Authorize] admits only authenticated users to every action, and the finer API-role check is
    /// repeated inside each action body. The [controller] token resolves to "Service", so each
    /// action's Route value is appended to api/Service.
    /// </summary>
    [Authorize]
    [Route("api/[controller]")]
    [ApiController]
    public class ServiceController : Controller
    {
        /// <summary>
        /// EF Core context that many actions query and change directly: Reports,
        /// ConnectionProfiles, Roles, DefinedFields, DataStorages and AspNetViewRoles. Tracked
        /// changes reach the database only when an action calls SaveChanges.
        /// </summary>
        private readonly WebReportsDatabaseContext dbContext;
        private readonly Microsoft.Extensions.Logging.ILogger<ServiceController> logger;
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
        /// <summary>
        /// Read only by GetUsersList, where its IsOkta value decides whether a requested user sync
        /// may run.
        /// </summary>
        private readonly IOptions<AuthenticationOptions> authOptions;
        /// <summary>
        /// Supplies SyncUsersFromOkta, which GetUsersList calls before it reads user names.
        /// </summary>
        private readonly ISeedData seedData;
        private readonly IRegistrationTenantsService registrationTenantsService;
        /// <summary>
        /// Obtained from the task-queue factory by name instead of being injected directly.
        /// InviteUsers queues its activation-email work here, so the mail is composed and sent
        /// after the request returns.
        /// </summary>
        private readonly IBackgroundTaskQueue backgroundTaskQueue;
        private readonly IWindowsAuthenticationService windowsAuthenticationService;
        /// <summary>
        /// Used only by DeleteReports, to evict a deleted report's cached default parameters.
        /// </summary>
        private readonly IMemoryCache cache;

        /// <summary>
        /// Stores the injected dependencies. The only work beyond plain assignment is asking the
        /// ITaskQueueFactory for the queue named "BackgroundTaskQueue", and that name selects the
        /// queue InviteUsers later writes to.
        /// </summary>
        public ServiceController(IManagementService managementService, WebReportsDatabaseContext dbContext, IAvailableReports availableReports, Microsoft.Extensions.Logging.ILogger<ServiceController> logger, IQueryService queryService, IConfiguration config, IEncryptionService encryptionService, IDataStoragesService dataStoragesService, IConnectionProfileService connectionProfileService, UserManager<IdentityUser> userManager, RoleManager<IdentityRole> roleManager, IRegistrationTenantsService registrationTenantsService, IWindowsAuthenticationService windowsAuthenticationService, IView viewService, IDefinedFieldService definedFieldService, IOptions<AuthenticationOptions> authOptions, ITaskQueueFactory taskQueueFactory, ISeedData seedData, IMemoryCache cache)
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
            this.authOptions = authOptions;
            this.registrationTenantsService = registrationTenantsService;
            this.backgroundTaskQueue = taskQueueFactory.GetTaskQueue("BackgroundTaskQueue");
            this.windowsAuthenticationService = windowsAuthenticationService;
            this.seedData = seedData;
            this.cache = cache;
        }

        /// <summary>
        /// Returns, as indented JSON inside a TableResult, the stored report results of the user
        /// named in the request body, which need not be the caller. Rows come from the data-storage
        /// service for that user. Storages whose ReportType is "InMemory" are skipped, and so is
        /// any storage with an ExportFileType set. When the role check fails, the same empty table
        /// is serialized with the message "Missing role: API", so callers get the same JSON shape
        /// on both paths.
        /// </summary>
        [Route("CompletedReports")]
        public TableResult CompletedReports([FromBody] ServiceCompletedParameter serviceCompleted) {
            TableResult response = new() { };

            // The loop below fills these five columns by index (0 Completed, 1 Name, 2 ID, 3
            // ConProfile, 4 Role). Adding or reordering a column here means changing those index
            // assignments as well.
            DataTable CompletedDataTable = new("Reports");
            CompletedDataTable.Columns.Add("Completed");
            CompletedDataTable.Columns.Add("Name");
            CompletedDataTable.Columns.Add("ID");
            CompletedDataTable.Columns.Add("ConProfile");
            CompletedDataTable.Columns.Add("Role");

            // Identifies the authenticated caller, whose roles are checked. The user whose reports
            // are listed comes from the request body further down.
            var id = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            var currentUser = userManager.FindByIdAsync(id).GetAwaiter().GetResult();
            // API role gate: the caller's account, loaded by claim id, must be in the "API" role.
            // Without it the action logs the user name and stops here. The same pattern opens
            // every action in this controller.
            var hasRole = userManager.IsInRoleAsync(currentUser, "API").GetAwaiter().GetResult();
            if (!hasRole) {
                LoggingExtension.LogApplication(logger, $"API Service | Username:{currentUser.UserName}, Missing role: API", "Background");
                response.Message = "Missing role: API";
                response.Result = JsonConvert.SerializeObject(CompletedDataTable, Formatting.Indented);
                return response;
            }

            // The target user is looked up by the UserName in the request body. The task is not
            // awaited here; each use of user.Result below blocks until the lookup finishes.
            var user = userManager.FindByNameAsync(serviceCompleted.UserName);
            LoggingExtension.LogApplication(logger, $"API Controller | Retrieving completed reports", "Background", userId: user.Result.Id);
            // Only storages whose ReportType is not "InMemory" are kept, so in-memory results
            // never show up in the list.
            var storages = dataStoragesService.GetDataStoragesAsync(user.Result.Id).GetAwaiter().GetResult().Where(a => a.ReportType != "InMemory");
            foreach (var report in storages) {
                // A storage becomes a row only when ExportFileType is null, which leaves out
                // entries that were produced as export files.
                if (report.ExportFileType == null) {
                    var dataRow = CompletedDataTable.NewRow();
                    dataRow[0] = report.CreationDate;
                    dataRow[1] = report.ReportName;
                    dataRow[2] = report.Id;
                    dataRow[3] = report.ConnectionProfileName;
                    dataRow[4] = report.RoleName;
                    CompletedDataTable.Rows.Add(dataRow);
                }
            }

            // On success the message is "Success" and the table is serialized with indentation,
            // one JSON object per row, using the column names above as keys.
            response.Message = "Success";
            response.Result = JsonConvert.SerializeObject(CompletedDataTable, Formatting.Indented);
            return response;
        }

        /// <summary>
        /// Creates or updates a Report row matched by name from the PublishParameter. If roles,
        /// connection profiles and report types are all supplied, it then builds a report
        /// assignment from their comma-separated lists. The report row is saved before any
        /// assignment validation, so a "No Valid ..." reply still leaves the report definition
        /// published. Every exception is caught and returned as "Error: " followed by its message.
        /// </summary>
        [Route("PublishReport")]
        public string PublishReport(PublishParameter view) {
            try {
                var userID = User?.FindFirstValue(ClaimTypes.NameIdentifier);
                var currentUser = userManager.FindByIdAsync(userID).GetAwaiter().GetResult();
                var hasRole = userManager.IsInRoleAsync(currentUser, "API").GetAwaiter().GetResult();
                if (!hasRole) {
                    LoggingExtension.LogApplication(logger, $"API Service | Username:{currentUser.UserName}, Missing role: API", "Background", userId: userID);
                    return "Missing role: API";
                }

                LoggingExtension.LogApplication(logger, "API Controller | Publishing Report:" + view.viewName, "Background", userId: userID);

                // The report name is the lookup key: the first row whose Name equals viewName
                // decides between inserting a new report and updating the existing one.
                var reportExists = dbContext.Reports.AsQueryable().Where(a => a.Name == view.viewName).FirstOrDefault();
                if (reportExists == null) {
                    // A new GUID string becomes the ViewId. The loop draws again while any stored
                    // report already uses that value, so a new report does not share a ViewId with
                    // any row present at the time of the check.
                    var newGuid = Guid.NewGuid().ToString();
                    while (dbContext.Reports.Any(r => r.ViewId == newGuid)) {
                        newGuid = Guid.NewGuid().ToString();
                    }
                    // On insert, an empty or null viewInfo, category or description is stored as
                    // null. A non-empty viewInfo is stored as its UTF-8 bytes.
                    dbContext.Reports.Add(new Report() {
                        ViewId = newGuid,
                        Name = view.viewName,
                        Definition = string.IsNullOrEmpty(view.viewInfo) ? null : System.Text.Encoding.UTF8.GetBytes(view.viewInfo),
                        Category = string.IsNullOrEmpty(view.category) ? null : view.category,
                        Description = string.IsNullOrEmpty(view.description) ? null : view.description
                    });
                } else {
                    // On update the definition is always replaced. Category and description change
                    // only when they are sent: null keeps the stored value, while an empty string
                    // overwrites it with "".
                    reportExists.Definition = System.Text.Encoding.UTF8.GetBytes(view.viewInfo);
                    if (view.category != null) {
                        reportExists.Category = view.category;
                    }
                    if (view.description != null) {
                        reportExists.Description = view.description;
                    }
                    dbContext.Reports.Update(reportExists);
                }
                // Saves the insert or update before any assignment work, so the early "No Valid
                // ..." returns below do not undo the published report.
                dbContext.SaveChanges();

                // The single & evaluates all three null tests, and all three must be non-null for
                // assignment to proceed. If any of them is null, the method ends with "Success"
                // after publishing only the report row.
                if (view.roles != null & view.conProfiles != null & view.reportTypes != null) {
                    // RemoveEmptyEntries drops empty pieces, so "a,,b," yields ["a","b"]. Each
                    // piece is trimmed later, when it is matched.
                    var conProfiles = view.conProfiles.Split(",", StringSplitOptions.RemoveEmptyEntries);
                    var roles = view.roles.Split(",", StringSplitOptions.RemoveEmptyEntries);
                    var types = view.reportTypes.Split(",", StringSplitOptions.RemoveEmptyEntries);

                    // Valid IDs and names are collected as comma-terminated strings and split
                    // again when the ReportItem is built. For example, profiles with ids 3 and 7
                    // give "3,7,", which splits back to ["3","7"].
                    string connectionsValid = "";
                    string rolesValid = "";
                    string typesValid = "";

                    // Unknown profile names are skipped without logging. The request ends with "No
                    // Valid Connections" only when none of the names match.
                    foreach (var connection in conProfiles) {
                        var conn = dbContext.ConnectionProfiles.AsQueryable().Where(a => a.ProfileName == connection.Trim()).FirstOrDefault();
                        if (conn != null) {
                            connectionsValid = connectionsValid + conn.ConnectionProfileId.ToString() + ",";
                        }
                    }
                    if (connectionsValid == "") { return "No Valid Connections"; }

                    // Roles are matched by name in the identity Roles table, and their Id strings
                    // are collected. As with connections, the request fails only when every name
                    // is unknown.
                    foreach (var role in roles) {
                        var rol = dbContext.Roles.AsQueryable().Where(a => a.Name == role.Trim()).FirstOrDefault();
                        if (rol != null) {
                            rolesValid = rolesValid + rol.Id + ",";
                        }
                    }
                    if (rolesValid == "") { return "No Valid Roles"; }

                    // Only these four type names are accepted, compared case-sensitively after
                    // trimming. For example, " Detail Grid ,chart" keeps just "Detail Grid", and a
                    // list with no accepted name returns "No Valid Types".
                    foreach (var type in types) {
                        if (type.Trim() == "Finished Report" || type.Trim() == "Detail Grid" || type.Trim() == "Summary Grid" || type.Trim() == "Visualize") {
                            typesValid = typesValid + type.Trim() + ",";
                        }
                    }
                    if (typesValid == "") { return "No Valid Types"; }

                    // The ReportItem carries profile and role IDs rather than names, together with
                    // numberOfExpDays as its expiration and the raw category and description.
                    ReportItem report = new() {
                        Name = view.viewName,
                        Connections = connectionsValid.Split(",", StringSplitOptions.RemoveEmptyEntries),
                        Roles = rolesValid.Split(",", StringSplitOptions.RemoveEmptyEntries),
                        Types = typesValid.Split(",", StringSplitOptions.RemoveEmptyEntries),
                        Expiration = view.numberOfExpDays,
                        Category = view.category,
                        Description = view.description
                    };

                    // The assignment service's result decides the reply: "Success" when it
                    // succeeds, otherwise its Message, which is also logged as an error.
                    var result = availableReports.AddReportAssignment(report).GetAwaiter().GetResult();

                    if (result.Succeeded) {
                        LoggingExtension.LogApplication(logger, "ServiceController | Added New Report Assignment: " + report.Name, "Background", userId: userID);
                        return "Success";
                    } else {
                        LoggingExtension.LogApplication(logger, "ServiceController | Error adding Report Assignment: " + result.Message, "Background", errorType: "Error", userId: userID);
                        return "Error adding Report Assignment: " + result.Message;
                    }
                }
                return "Success";
            } catch (Exception e) {
                // Catches failures from the lookup, save and assignment steps alike. The exception
                // message goes back to the caller as text, and this path writes no log entry.
                return "Error: " + e.Message;
            }
        }

        /// <summary>
        /// Adds a defined field for each entry that has a non-empty Name. Name, query identifier
        /// and description each pass through ClearSQLInjection first, and a log entry is written
        /// whenever that helper reports a finding. Each entry is handled in its own try block, so a
        /// failing entry is logged and the loop goes on. The method returns "Success" whether or
        /// not any individual add failed.
        /// </summary>
        [Route("AddDefinedFields")]
        public string AddDefinedFields(List<UDF> udfs) {
            var currentUserId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            var currentUser = userManager.FindByIdAsync(currentUserId).GetAwaiter().GetResult();
            var hasRole = userManager.IsInRoleAsync(currentUser, "API").GetAwaiter().GetResult();

            if (!hasRole) {
                LoggingExtension.LogApplication(logger, $"API Service | Username:{currentUser.UserName}, Missing role: API", "Background");
                return "Missing role: API";
            }

            foreach (var udf in udfs) {
                try {
                    // Null entries and entries without a name are skipped without a log entry.
                    if (udf != null && !string.IsNullOrEmpty(udf.Name)) {
                        // From the model returned by ClearSQLInjection, found triggers the log
                        // line, Message is written into it, and value replaces the original text
                        // before it is stored.
                        var clearNameModel = udf.Name.ClearSQLInjection();
                        if (clearNameModel.found) {
                            logger.LogApplication($"ManagementController | SQL Injection detected. {clearNameModel.Message}", "WebReports", null, User?.FindFirstValue(ClaimTypes.NameIdentifier), 0, null);
                        }
                        udf.Name = clearNameModel.value;

                        var clearIdentifierModel = udf.QueryIdentifier.ClearSQLInjection();
                        if (clearIdentifierModel.found) {
                            logger.LogApplication($"ManagementController | SQL Injection detected. {clearIdentifierModel.Message}", "WebReports", null, User?.FindFirstValue(ClaimTypes.NameIdentifier), 0, null);
                        }
                        // After cleaning, question marks are also removed from the query
                        // identifier, so "ID?" becomes "ID".
                        udf.QueryIdentifier = clearIdentifierModel.value.Replace("?", string.Empty);

                        var clearDescModel = udf.Desc.ClearSQLInjection();
                        if (clearDescModel.found) {
                            logger.LogApplication($"ManagementController | SQL Injection detected. {clearDescModel.Message}", "WebReports", null, User?.FindFirstValue(ClaimTypes.NameIdentifier), 0, null);
                        }
                        udf.Desc = clearDescModel.value;

                        // Only an exception counts as a failure for this entry. It is caught below
                        // and logged with the field's name.
                        definedFieldService.AddDefineField(udf.Name, udf.QueryIdentifier, udf.Desc);
                    }
                } catch (Exception e) {
                    // The catch wraps a single entry, so one bad field does not stop the others,
                    // and the final "Success" does not reflect such failures.
                    LoggingExtension.LogApplication(logger, $"{Variables.SERVICE_CONTROLLER} | Error adding defined field: {udf.Name}: {e.Message}", "Background", "Error", currentUserId);
                }
            }
            return "Success";
        }

        /// <summary>
        /// Deletes defined fields by exact name. A name that is not found is logged as a warning
        /// and skipped. The first exception from a delete stops the loop and returns its message,
        /// and fields deleted before it stay deleted.
        /// </summary>
        [Route("DelDefinedFields")]
        public string DelDefinedFields(List<UDF> udfs) {
            var currentUserId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            var currentUser = userManager.FindByIdAsync(currentUserId).GetAwaiter().GetResult();
            var hasRole = userManager.IsInRoleAsync(currentUser, "API").GetAwaiter().GetResult();

            if (!hasRole) {
                LoggingExtension.LogApplication(logger, $"API Service | Username:{currentUser.UserName}, Missing role: API", "Background");
                return "Missing role: API";
            }

            foreach (var udf in udfs) {
                // Finds the field by exact Name; the delete call then uses the found entity's Id.
                var find = dbContext.DefinedFields.FirstOrDefault(f => f.Name == udf.Name);
                try {
                    if (find != null) {
                        definedFieldService.Delete(find.Id);
                    } else {
                        LoggingExtension.LogApplication(logger, $"ServiceController | Could not find defined field: {udf.Name}", "WebReports", "Warning", currentUserId);
                    }                    
                } catch (Exception e) {
                    LoggingExtension.LogApplication(logger, $"{Variables.SERVICE_CONTROLLER} | Error deleting defined field: {udf.Name}: {e.Message}", "WebReports", "Error", currentUserId);
                    return "Error deleting defined Field:" + udf.Name + ": " + e.Message;
                }
            }
            return "Success";
        }

        /// <summary>
        /// Finds each defined field by the incoming Name, overwrites its query identifier and
        /// description, and saves at once. The query identifier is cleaned and has '?' removed; the
        /// description is stored as sent. Because each entry is saved on its own, an exception on a
        /// later entry stops the loop with an error message while earlier updates stay committed.
        /// An unknown name is only logged.
        /// </summary>
        [Route("UpdateDefinedFields")]
        public string UpdateDefinedFields(List<UDF> udfs) {
            var currentUserId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            var currentUser = userManager.FindByIdAsync(currentUserId).GetAwaiter().GetResult();
            var hasRole = userManager.IsInRoleAsync(currentUser, "API").GetAwaiter().GetResult();

            if (!hasRole) {
                LoggingExtension.LogApplication(logger, $"API Service | Username:{currentUser.UserName}, Missing role: API", "Background");
                return "Missing role: API";
            }

            foreach (var udf in udfs) {
                try {
                    // The match is by Name, and the same Name is written back below, so this
                    // action changes only the identifier and description of a field found that
                    // way.
                    var find = dbContext.DefinedFields.FirstOrDefault(f => f.Name == udf.Name);
                    if (find != null) {
                        find.Name = udf.Name;
                        // Only the query identifier is cleaned here; the description is copied
                        // unchanged from the request.
                        var clearIdentifierModel = udf.QueryIdentifier.ClearSQLInjection();
                        if (clearIdentifierModel.found) {
                            logger.LogApplication($"ManagementController | SQL Injection detected. {clearIdentifierModel.Message}", "WebReports", null, User?.FindFirstValue(ClaimTypes.NameIdentifier), 0, null);
                        }
                        find.QueryIdentifier = clearIdentifierModel.value.Replace("?", string.Empty);
                        find.Description = udf.Desc;
                        // Saves per entry instead of once at the end, which keeps earlier entries
                        // even when a later one fails.
                        dbContext.SaveChanges();
                        LoggingExtension.LogApplication(logger, $"ServiceController | Updated defined field: {udf.Name} ", "WebReports", userId: currentUserId);
                    } else {
                        LoggingExtension.LogApplication(logger, "ServiceController | Could not find defined field:" + udf.Name, "WebReports", userId: currentUserId);
                    }                    
                } catch (Exception e) {
                    LoggingExtension.LogApplication(logger, $"{Variables.SERVICE_CONTROLLER} | Error updating defined field: {udf.Name}: {e.Message}", "WebReports", "Error", currentUserId);
                    return "Error updating defined field: " + udf.Name + ": " + e.Message;
                }
            }
            return "Success";
        }

        /// <summary>
        /// For each listed user, loads the editable user model from the management service and
        /// merges each requested defined-field value into its NewDefineFieldsIds list. A value is
        /// updated when the field id is already there and added otherwise. The result is saved
        /// through UpdateUserAsync. Unknown users, unknown field names and failed updates set
        /// partial_success, so the reply becomes "Completed with Errors", but the remaining users
        /// are still processed.
        /// </summary>
        [Route("SetUsersDefinedFields")]
        public string SetUsersDefinedFields(List<UsersUDFs> usersUDFs) {
            var currentUserId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            var currentUser = userManager.FindByIdAsync(currentUserId).GetAwaiter().GetResult();
            var hasRole = userManager.IsInRoleAsync(currentUser, "API").GetAwaiter().GetResult();

            if (!hasRole) {
                LoggingExtension.LogApplication(logger, $"API Service | Username:{currentUser.UserName}, Missing role: API", "Background");
                return "Missing role: API";
            }

            // Set by any per-user or per-field problem. It never stops the loops; it only changes
            // the final reply.
            var partial_success = false;
            foreach (var user in usersUDFs) {
                var findUser = userManager.FindByNameAsync(user.UserName).GetAwaiter().GetResult();
                if (findUser == null) {
                    partial_success = true;
                    logger.LogApplication($"{Variables.SERVICE_CONTROLLER} | User Not Found: {user.UserName}", "Background", "Warning", User?.FindFirstValue(ClaimTypes.NameIdentifier));
                    continue;
                }
                // userUpdate is the object passed to UpdateUserAsync. userUpdateView is built from
                // it so that its NewDefineFieldsIds list can be edited and assigned back.
                var userUpdate = managementService.GetUserAsync(findUser.Id).GetAwaiter().GetResult();
                // NewDefineFieldsIds is copied by reference, so a change made to an item found in
                // the view's list (exists.Value) also shows through userUpdate without assigning
                // the list back.
                var userUpdateView = new UserUpdateViewModel() {
                    Name = userUpdate.Name,
                    Email = userUpdate.Email,
                    Roles = userUpdate.Role,
                    UserId = userUpdate.CurrentId,
                    DefineFields = userUpdate.DefineFields,
                    SelectedDefineFieldsIds = userUpdate.SelectedDefineFieldsIds,
                    NewDefineFieldsIds = userUpdate.NewDefineFieldsIds
                };

                foreach (var udf in user.UDFs) {
                    // When the user already has field values, new values are merged into that
                    // list. When the list is null or empty, the else branch starts a new one.
                    if (userUpdateView.NewDefineFieldsIds != null && userUpdateView.NewDefineFieldsIds.Any()) {
                        var df = dbContext.DefinedFields.FirstOrDefault(f => f.Name == udf.Name);
                        if (df == null) {
                            partial_success = true;
                            logger.LogApplication($"{Variables.SERVICE_CONTROLLER} | Could not find defined field: {udf.Name}", "Background", "Warning", User?.FindFirstValue(ClaimTypes.NameIdentifier));
                            continue;
                        }
                        // Matches on the field's id (IdExp); a hit means the user already has a
                        // value for this field, which is then overwritten.
                        var exists = userUpdateView.NewDefineFieldsIds.FirstOrDefault(f => f.IdExp == df.Id);

                        //check if exists so we update
                        if (exists != null) {
                            // Values are cleaned with ClearSQLInjection on the update path and on
                            // both add paths before they are stored.
                            var clearNameModel = udf.Value.ClearSQLInjection();
                            if (clearNameModel.found) {
                                logger.LogApplication($"ManagementController | SQL Injection detected. {clearNameModel.Message}", "WebReports", null, User?.FindFirstValue(ClaimTypes.NameIdentifier), 0, null);
                            }
                            exists.Value = clearNameModel.value;
                        } else {
                            var clearNameModel = udf.Value.ClearSQLInjection();
                            if (clearNameModel.found) {
                                logger.LogApplication($"ManagementController | SQL Injection detected. {clearNameModel.Message}", "WebReports", null, User?.FindFirstValue(ClaimTypes.NameIdentifier), 0, null);
                            }
                            // Adds a new (field id, value) pair and assigns the list back to
                            // userUpdate, so the saved model contains the addition.
                            userUpdateView.NewDefineFieldsIds.Add(new Item() { IdExp = df.Id, Value = clearNameModel.value });
                            userUpdate.NewDefineFieldsIds = userUpdateView.NewDefineFieldsIds;
                        }
                    } else {
                        // Runs when the list is null or empty and replaces it with a new list.
                        // After the first successful add the list is non-empty, so later fields
                        // for the same user take the merge branch above.
                        userUpdateView.NewDefineFieldsIds = new List<Item>();
                        var df = dbContext.DefinedFields.FirstOrDefault(f => f.Name == udf.Name);
                        if (df == null) {
                            partial_success = true;
                            logger.LogApplication($"{Variables.SERVICE_CONTROLLER} | Could not find defined field: {udf.Name}", "Background", "Warning", User?.FindFirstValue(ClaimTypes.NameIdentifier));
                            continue;
                        }
                        var clearNameModel = udf.Value.ClearSQLInjection();
                        if (clearNameModel.found) {
                            logger.LogApplication($"ManagementController | SQL Injection detected. {clearNameModel.Message}", "WebReports", null, User?.FindFirstValue(ClaimTypes.NameIdentifier), 0, null);
                        }
                        userUpdateView.NewDefineFieldsIds.Add(new Item() { IdExp = df.Id, Value = clearNameModel.value });
                        userUpdate.NewDefineFieldsIds = userUpdateView.NewDefineFieldsIds;
                    }
                }
                // Saves once per user, after all of that user's fields are applied. A failed
                // result is logged and counted as partial success instead of ending the request.
                var result = managementService.UpdateUserAsync(userUpdate).GetAwaiter().GetResult();
                if (!result.Succeeded) {
                    partial_success = true;
                    logger.LogApplication($"{Variables.SERVICE_CONTROLLER} | Error updating user defined field(s): {findUser.UserName} - {result.Message}", "Background", "Error", User?.FindFirstValue(ClaimTypes.NameIdentifier));
                }
            }
            logger.LogApplication($"{Variables.SERVICE_CONTROLLER} | Finished updating user(s) defined field(s)", "Background", null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
            if (partial_success) {
                return "Completed with Errors";
            }
            return "Success";
        }

        /// <summary>
        /// For each listed user, removes the named defined fields from the user's
        /// NewDefineFieldsIds list, rebuilds SelectedDefineFieldsIds from what remains, and saves
        /// through UpdateUserAsync. Unknown users and failed updates turn the reply into "Completed
        /// with Errors". An unknown field name is only logged as a warning and does not change the
        /// reply.
        /// </summary>
        [Route("RemoveUsersDefinedFields")]
        public string RemoveUsersDefinedFields(List<UsersUDFs> usersUDFs) {
            var currentUserId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            var currentUser = userManager.FindByIdAsync(currentUserId).GetAwaiter().GetResult();
            var hasRole = userManager.IsInRoleAsync(currentUser, "API").GetAwaiter().GetResult();

            if (!hasRole) {
                LoggingExtension.LogApplication(logger, $"API Service | Username:{currentUser.UserName}, Missing role: API", "Background");
                return "Missing role: API";
            }

            var partial_success = false;
            foreach (var user in usersUDFs) {
                var findUser = userManager.FindByNameAsync(user.UserName).GetAwaiter().GetResult();
                if (findUser == null) {
                    partial_success = true;
                    logger.LogApplication($"{Variables.SERVICE_CONTROLLER} | User Not Found: {user.UserName}", "Background", "Warning", User?.FindFirstValue(ClaimTypes.NameIdentifier));
                    continue;
                }
                var userUpdate = managementService.GetUserAsync(findUser.Id).GetAwaiter().GetResult();
                var userUpdateView = new UserUpdateViewModel() {
                    Name = userUpdate.Name,
                    Email = userUpdate.Email,
                    Roles = userUpdate.Role,
                    UserId = userUpdate.CurrentId,
                    DefineFields = userUpdate.DefineFields,
                    SelectedDefineFieldsIds = userUpdate.SelectedDefineFieldsIds,
                    NewDefineFieldsIds = userUpdate.NewDefineFieldsIds
                };

                foreach (var udf in user.UDFs) {
                    // Removal is tried only when the user already has field values; a user with
                    // none is saved unchanged.
                    if (userUpdateView.NewDefineFieldsIds != null && userUpdateView.NewDefineFieldsIds.Any()) {
                        var df = dbContext.DefinedFields.FirstOrDefault(f => f.Name == udf.Name);
                        if (df == null) {
                            logger.LogApplication($"{Variables.SERVICE_CONTROLLER} | Could not find defined field: {udf.Name}", "Background", "Warning", User?.FindFirstValue(ClaimTypes.NameIdentifier));
                            continue;
                        }
                        var exists = userUpdateView.NewDefineFieldsIds.FirstOrDefault(f => f.IdExp == df.Id);

                        // List.Remove returns false and leaves the list unchanged when the item is
                        // not present, so naming a field the user does not have has no effect.
                        userUpdateView.NewDefineFieldsIds.Remove(exists);
                        userUpdate.NewDefineFieldsIds = userUpdateView.NewDefineFieldsIds;
                    }
                }

                // Keeps SelectedDefineFieldsIds in step with the remaining values: null when none
                // remain, otherwise their ids. For example, remaining items with IdExp 2 and 5
                // give [2, 5].
                if (userUpdate.NewDefineFieldsIds == null || userUpdate.NewDefineFieldsIds.Count == 0) {
                    userUpdate.SelectedDefineFieldsIds = null;
                } else {
                    userUpdate.SelectedDefineFieldsIds = userUpdate.NewDefineFieldsIds.Select(f => f.IdExp).ToArray();
                }

                // Each user is saved once, after all of that user's removals, whether or not any
                // field actually matched.
                var result = managementService.UpdateUserAsync(userUpdate).GetAwaiter().GetResult();
                if (!result.Succeeded) {
                    partial_success = true;
                    logger.LogApplication($"{Variables.SERVICE_CONTROLLER} | Error removing user defined field(s): {findUser.UserName} - {result.Message}", "Background", "Error", User?.FindFirstValue(ClaimTypes.NameIdentifier));
                }
                // This info entry is written even when the update above failed, right after its
                // error entry.
                logger.LogApplication($"{Variables.SERVICE_CONTROLLER} | Removed user defined field(s): {findUser.UserName}", "Background", "Info", User?.FindFirstValue(ClaimTypes.NameIdentifier));
            }
            logger.LogApplication($"{Variables.SERVICE_CONTROLLER} | Finished updating user(s) defined field(s)", "Background", null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
            if (partial_success) {
                return "Completed with Errors";
            }
            return "Success";
        }

        /// <summary>
        /// Lists every defined field as a UDF with name, description and query identifier. The
        /// result object is created before the role check, so every return path, the error path
        /// included, carries a non-null DefinedFields list plus a Message.
        /// </summary>
        [Route("UserDefinedFields")]
        public DefinedFieldResult UserDefinedFields() {
            DefinedFieldResult result = new() {
                DefinedFields = new List<UDF>()
            };
            try {
                var currentUserId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
                var currentUser = userManager.FindByIdAsync(currentUserId).GetAwaiter().GetResult();
                var hasRole = userManager.IsInRoleAsync(currentUser, "API").GetAwaiter().GetResult();
                if (!hasRole) {
                    LoggingExtension.LogApplication(logger, $"API Service | Username:{currentUser.UserName}, Missing role: API", "Background");
                    result.Message = "Missing role: API";
                    return result;
                }

                LoggingExtension.LogApplication(logger, "API Controller | Retrieving Defined Fields", "Background");
                // The result of GetAll is cast to a concrete List. Any other runtime type would
                // throw InvalidCastException, which the catch below turns into an "Error: "
                // message.
                var defineFields = (List<Core.Models.DefineFields.DefinedField>)definedFieldService.GetAll();
                foreach (var field in defineFields) {
                    // Maps Description to Desc and keeps only the three properties that the add
                    // and update actions accept.
                    result.DefinedFields.Add(new UDF() { Name = field.Name, Desc = field.Description, QueryIdentifier = field.QueryIdentifier });
                }
                
                result.Message = "Success";
                return result;
            } catch (Exception e) {
                result.Message = "Error: " + e.Message;
                return result;
            }
        }

        /// <summary>
        /// Returns the ProfileName of every connection profile. A failed role check comes back as a
        /// one-element list holding the marker text, so callers should check for that entry. An
        /// exception is logged and yields an empty list.
        /// </summary>
        [Route("Connections")]
        public List<string> Connections() {
            try {
                var userid = User?.FindFirstValue(ClaimTypes.NameIdentifier);
                var user = userManager.FindByIdAsync(userid).GetAwaiter().GetResult();
                var hasRole = userManager.IsInRoleAsync(user, "API").GetAwaiter().GetResult();
                if (!hasRole) {
                    LoggingExtension.LogApplication(logger, $"API Service | Username:{user.UserName}, Missing role: API", "Background");
                    List<string> response = new List<string> { "Missing role: API" };
                    return response;
                }

                LoggingExtension.LogApplication(logger, "API Controller | Retrieving connections", "Background");
                var connectionsList = dbContext.ConnectionProfiles.ToList();
                List<string> connections = new List<string>();
                // The index runs from 0 to Count - 1 and copies each profile name in the order the
                // query returned them.
                for (int i = 0; i <= connectionsList.Count - 1; i++) {
                    connections.Add(connectionsList[i].ProfileName);
                }

                return connections;
            } catch (Exception e) {
                LoggingExtension.LogApplication(logger, "ErrorServiceController | Error retrieving connections: " + e.Message, "Background");
                return new List<string>();
            }
        }

        /// <summary>
        /// Returns the Name of every identity role through RoleManager. It uses the same
        /// one-element marker list on a failed role check and an empty list on an exception.
        /// </summary>
        [Route("Roles")]
        public List<string> Roles() {
            try {
                var userid = User?.FindFirstValue(ClaimTypes.NameIdentifier);
                var user = userManager.FindByIdAsync(userid).GetAwaiter().GetResult();
                var hasRole = userManager.IsInRoleAsync(user, "API").GetAwaiter().GetResult();
                if (!hasRole) {
                    LoggingExtension.LogApplication(logger, $"API Service | Username:{user.UserName}, Missing role: API", "Background");
                    List<string> response = new List<string> { "Missing role: API" };
                    return response;
                }
                        
                LoggingExtension.LogApplication(logger, "API Controller | Retrieving roles", "Background");
                var rolesList = roleManager.Roles.ToList();
                List<string> roles = new List<string>();
                for (int i = 0; i <= rolesList.Count - 1; i++) {
                    roles.Add(rolesList[i].Name);
                }

                return roles;
            } catch (Exception e) {
                LoggingExtension.LogApplication(logger, "ErrorServiceController | Error retrieving connections: " + e.Message, "Background");
                return new List<string>();
            }
        }

        /// <summary>
        /// Returns the user name of every user in the identity store. When syncFromOkta is true and
        /// the authentication options report IsOkta, seedData.SyncUsersFromOkta runs first, so the
        /// list is read after that sync completes.
        /// </summary>
        [Route("GetUsersList")]
        public IList<string> GetUsersList(bool syncFromOkta = false) {
            List<string> connections = new List<string>();

            var currentUserId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            var currentUser = userManager.FindByIdAsync(currentUserId).GetAwaiter().GetResult();
            var hasRole = userManager.IsInRoleAsync(currentUser, "API").GetAwaiter().GetResult();
            if (!hasRole) {
                LoggingExtension.LogApplication(logger, $"API Service | Username:{currentUser.UserName}, Missing role: API", "Background");
                return new List<string> { "Missing role: API" };
            }

            // Both conditions must hold. If IsOkta is false, or null when it is nullable, the
            // request flag is ignored and no sync runs.
            if (syncFromOkta && (authOptions.Value.IsOkta == true))
            {
                seedData.SyncUsersFromOkta();
            }

            // One user name per identity user, read after any sync above.
            connections = userManager.Users.Select(u => u.UserName).ToList();

            return connections;
        }

        /// <summary>
        /// Creates each named role through the management service, in list order. It stops at the
        /// first failure and returns that result's message; roles created before the failure
        /// remain.
        /// </summary>
        [Route("AddRoles")]
        public string AddRoles(List<string> roles) {
            var currentUserId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            var currentUser = userManager.FindByIdAsync(currentUserId).GetAwaiter().GetResult();
            var hasRole = userManager.IsInRoleAsync(currentUser, "API").GetAwaiter().GetResult();
            if (!hasRole) {
                LoggingExtension.LogApplication(logger, $"API Service | Username:{currentUser.UserName}, Missing role: API", "Background");
                return "Missing role: API";
            }

            foreach (var r in roles) {
                var result = managementService.CreateRoleAsync(r).GetAwaiter().GetResult();
                if (result.Succeeded) {
                    logger.LogApplication("ManagementController | Added New Role: " + r, "WebReports", null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                } else {
                    logger.LogApplication("ManagementController | Error Adding Role: " + result.Message, "WebReports", null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                    return result.Message;
                }
            }
            return "Success";
        }

        /// <summary>
        /// Deletes roles by name through the management service, in list order. The first failure
        /// returns its message, and roles removed before it stay removed.
        /// </summary>
        [Route("DeleteRoles")]
        public string DeleteRoles(List<string> roles) {
            var currentUserId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            var currentUser = userManager.FindByIdAsync(currentUserId).GetAwaiter().GetResult();
            var hasRole = userManager.IsInRoleAsync(currentUser, "API").GetAwaiter().GetResult();
            if (!hasRole) {
                LoggingExtension.LogApplication(logger, $"API Service | Username:{currentUser.UserName}, Missing role: API", "Background");
                return "Missing role: API";
            }

            foreach (var r in roles) {
                var result = managementService.DeleteRoleByNameAsync(r).GetAwaiter().GetResult();
                if (result.Succeeded) {
                    logger.LogApplication("ServiceController | Deleted Role: " + r, "WebReports", null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                } else {
                    logger.LogApplication("ServiceController | Error Deleting Role: " + result.Message, "WebReports", null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                    return result.Message;
                }
            }
            return "Success";
        }

        /// <summary>
        /// For each entry, finds the user by name and adds every listed role. When ClearRoles is
        /// set, all of the user's current roles are removed first. A null role list or an unknown
        /// user stops processing and returns "No Roles" or "User Not Found", and earlier entries
        /// stay applied. The IdentityResult of each add or removal is only stored in a local
        /// variable, so only these early returns or an exception change the reply from "Success".
        /// </summary>
        [Route("AssignRolesToUsers")]
        public string AssignRolesToUsers(List<UsersRoles> usersRoles) {
            try {
                var currentUserId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
                var currentUser = userManager.FindByIdAsync(currentUserId).GetAwaiter().GetResult();
                var hasRole = userManager.IsInRoleAsync(currentUser, "API").GetAwaiter().GetResult();
                if (!hasRole) {
                    LoggingExtension.LogApplication(logger, $"API Service | Username:{currentUser.UserName}, Missing role: API", "Background");
                    return "Missing role: API";
                }

                foreach (var item in usersRoles) {
                    logger.LogApplication($"{Variables.SERVICE_CONTROLLER} | Adding Roles to User: {item.UserName}, {string.Join(",", item.Roles)}", "WebReports", null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                    //get user
                    var user = userManager.FindByNameAsync(item.UserName).GetAwaiter().GetResult();
                    //check if there are roles
                    if (item.Roles != null & user != null) {
                        //remove all from user if clear roles is set to true
                        if (item.ClearRoles) {
                            // With ClearRoles, every current role is removed before the new ones
                            // are added. When each call succeeds, the user ends with exactly the
                            // listed roles: current [A,B] with Roles [B,C] becomes [B,C].
                            var currentRoles = userManager.GetRolesAsync(user).GetAwaiter().GetResult();
                            var confirmRemoval_result = userManager.RemoveFromRolesAsync(user, currentRoles).GetAwaiter().GetResult();
                        }
                        //loop through and add roles to user
                        foreach (var role in item.Roles) {
                            var role_result = userManager.AddToRoleAsync(user, role).GetAwaiter().GetResult();
                        }
                        logger.LogApplication($"{Variables.SERVICE_CONTROLLER} | Added Roles to User: {item.UserName}, {string.Join(",", item.Roles)}", "WebReports", null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                    } else {
                        // Roles is checked first, so an entry that has neither a role list nor a
                        // known user reports "No Roles".
                        if (item.Roles == null) {
                            logger.LogApplication("ServiceController | No Roles Provided: " + item.UserName, "WebReports", "Warning", User?.FindFirstValue(ClaimTypes.NameIdentifier));
                            return "No Roles";
                        }
                        logger.LogApplication("ServiceController | User Not Found: " + item.UserName, "WebReports", "Warning", User?.FindFirstValue(ClaimTypes.NameIdentifier));
                        return "User Not Found";
                    }
                }
                return "Success";
            } catch (Exception e) {
                return e.Message;
            }
        }

        /// <summary>
        /// Works like AssignRolesToUsers in reverse: removes each listed role from each named user.
        /// It has the same early returns for a missing role list or unknown user, and its catch
        /// also returns the bare exception message.
        /// </summary>
        [Route("RemoveRolesFromUsers")]
        public string RemoveRolesFromUsers(List<UsersRoles> usersRoles) {
            try {
                var currentUserId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
                var currentUser = userManager.FindByIdAsync(currentUserId).GetAwaiter().GetResult();
                var hasRole = userManager.IsInRoleAsync(currentUser, "API").GetAwaiter().GetResult();
                if (!hasRole) {
                    LoggingExtension.LogApplication(logger, $"API Service | Username:{currentUser.UserName}, Missing role: API", "Background");
                    return "Missing role: API";
                }

                foreach (var item in usersRoles) {
                    logger.LogApplication($"{Variables.SERVICE_CONTROLLER} | Removing Roles from User: {item.UserName}, {string.Join(",", item.Roles)}", "WebReports", null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                    //get user
                    var user = userManager.FindByNameAsync(item.UserName).GetAwaiter().GetResult();
                    //check if there are roles
                    if (item.Roles != null & user != null) {
                        //loop through and remove roles from user
                        foreach (var role in item.Roles) {
                            // Each removal's IdentityResult is kept only in a local variable, so a
                            // role the user does not hold does not change the reply.
                            var role_result = userManager.RemoveFromRoleAsync(user, role).GetAwaiter().GetResult();
                        }
                        logger.LogApplication($"{Variables.SERVICE_CONTROLLER} | Removed Roles from User: {item.UserName}, {string.Join(",", item.Roles)}", "WebReports", null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                    } else {
                        if (item.Roles == null) {
                            logger.LogApplication("ServiceController | No Roles Provided: " + item.UserName, "WebReports", "Warning", User?.FindFirstValue(ClaimTypes.NameIdentifier));
                            return "No Roles";
                        }
                        logger.LogApplication("ServiceController | User Not Found: " + item.UserName, "WebReports", "Warning", User?.FindFirstValue(ClaimTypes.NameIdentifier));
                        return "User Not Found";
                    }
                }
                return "Success";
            } catch (Exception e) {
                return e.Message;
            }
        }

        /// <summary>
        /// Creates an invitation account for each email not yet used by any user.
        /// Connection-profile names are mapped to profile ids and role names to role ids, then a
        /// background job emails an activation link. An email rejected by the tenant domain check
        /// stops the whole loop. An existing email is logged, recorded in ModelState and skipped;
        /// an unknown profile name is logged and left out while the user is still created. Any of
        /// these problems makes the reply "Completed with Errors".
        /// </summary>
        [Route("InviteUsers")]
        public string InviteUsers(List<InviteUsers> inviteUsers) {
            var currentUserId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            var currentUser = userManager.FindByIdAsync(currentUserId).GetAwaiter().GetResult();
            var hasRole = userManager.IsInRoleAsync(currentUser, "API").GetAwaiter().GetResult();
            if (!hasRole) {
                LoggingExtension.LogApplication(logger, $"API Service | Username:{currentUser.UserName}, Missing role: API", "Background");
                return "Missing role: API";
            }

            var partial_success = false;
            foreach (var inviteUser in inviteUsers) {
                //Validate if domain name is valid
                if (!registrationTenantsService.CheckIfEmailDomainIsValid(inviteUser.Email)) {
                    logger.LogApplication($"{Variables.SERVICE_CONTROLLER} | Error creating user: {inviteUser.Email}, User email domain is not valid, check tenants license validation.", "WebReports", null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                    this.ModelState.AddModelError("Emails", "User email domain is not valid, check tenants license validation.");
                    partial_success = true;
                    // break, not continue: the first invalid domain ends processing of every
                    // remaining invitation, although the entries before it were already handled.
                    break;
                }

                var currentUser2 = userManager.Users.FirstOrDefault(u => u.Email.ToLower() == inviteUser.Email.ToLower());
                //is there an entry already?
                if (currentUser2 == null) {
                    // Collects the ids of the profile names that matched, in request order;
                    // unmatched names add nothing here.
                    List<int> CP_IDs = new();
                    //Get Connection IDs
                    foreach (var connection in inviteUser.Connections) {
                        // Profile names are matched exactly, without trimming.
                        var ConProfile = dbContext.ConnectionProfiles.AsQueryable().Where(a => a.ProfileName == connection).FirstOrDefault();
                        if (ConProfile == null) {
                            partial_success = true;
                            logger.LogApplication($"{Variables.SERVICE_CONTROLLER} | Connection profile not found: {connection}", "WebReports", "Warning", User?.FindFirstValue(ClaimTypes.NameIdentifier));
                            continue;
                        }
                        CP_IDs.Add(ConProfile.ConnectionProfileId);
                    }
                    //Get role IDs
                    List<string> Role_IDs = new();
                    // Role names are resolved through RoleManager, and each role's Id string is
                    // collected for the view model.
                    foreach (var Role in inviteUser.Roles) {
                        var Role_ID = roleManager.FindByNameAsync(Role).GetAwaiter().GetResult();
                        Role_IDs.Add(Role_ID.Id);
                    }

                    var userViewModel = new UserViewModel();
                    userViewModel.Email = inviteUser.Email;
                    userViewModel.Role = Role_IDs.ToArray();
                    userViewModel.SelectedConnectionProfiles = CP_IDs.ToArray();

                    // The email job is queued only after the management service reports that the
                    // invitation account was created.
                    var result = managementService.CreateUserInvitationAccountAsync(userViewModel).GetAwaiter().GetResult();
                    if (result.Succeeded) {
                        // The activation URL is built here from the current request's scheme and
                        // host, while the request is still live; the queued job only captures the
                        // resulting string.
                        var activationURL = $"{HttpContext.Request.Scheme}://{HttpContext.Request.Host}/Home/Activation";

                        // The job receives its own DI scope and disposes it with using. Services
                        // are resolved from that scope rather than taken from the controller,
                        // whose request-scoped dependencies may already be disposed when the job
                        // runs.
                        backgroundTaskQueue.QueueAsync(async (tokne, scope) => {
                            using (scope) {
                                var userManagerScope = scope.ServiceProvider.GetService<UserManager<IdentityUser>>();
                                var emailSenderScope = scope.ServiceProvider.GetService<IEmailSender>();
                                IDataProtectionProvider dataProtectionProvider = scope.ServiceProvider.GetService<IDataProtectionProvider>();
                                IKeyVaultService keyVaultService = scope.ServiceProvider.GetService<IKeyVaultService>();
                                // The protector's purpose string is keyVaultService.Default. Data
                                // protected here can only be unprotected by a protector created
                                // with that same purpose.
                                IDataProtector dataProtectorScope = dataProtectionProvider.CreateProtector(keyVaultService.Default);

                                // Only the view model and the URL are captured, so the new account
                                // is looked up again by email inside the job.
                                var user = await userManagerScope.FindByEmailAsync(userViewModel.Email);
                                var data = dataProtectorScope.Protect(user.Id);
                                var emailToken = userManagerScope.GenerateEmailConfirmationTokenAsync(user).GetAwaiter().GetResult();
                                var passwordToken = userManagerScope.GeneratePasswordResetTokenAsync(user).GetAwaiter().GetResult();

                                // The link carries three query values: the URL-encoded
                                // email-confirmation token (e), the URL-encoded password-reset
                                // token (t), and the protected user id (i).
                                var emailLink = $"{activationURL}/?e={System.Net.WebUtility.UrlEncode(emailToken)}&t={System.Net.WebUtility.UrlEncode(passwordToken)}&i={data}";
                                // The [@InvitationLink] placeholder in the invitation template is
                                // replaced with the link before the email is sent.
                                var inviteTemplate = NorvaVel.Reports.Services.Templates.EmailTemplates.Invitation().Replace("[@InvitationLink]", emailLink);
                                emailSenderScope.Send(user.Email, "WebReports - Account activation", inviteTemplate);
                            }
                        });
                        // Logged as soon as the job is queued, which can be before the email is
                        // actually sent.
                        LoggingExtension.LogApplication(logger, $"Service Controller | Invited user:" + inviteUser.Email, "Background");
                    }
                } else {
                    // When an account already uses this email, an error is added to ModelState
                    // under "Emails" and the entry is skipped. Only the summary string is
                    // returned, not ModelState.
                    partial_success = true;
                    logger.LogApplication($"{Variables.SERVICE_CONTROLLER} | Error creating user: {inviteUser.Email}, User email is already assigned to existing profile.", "WebReports", null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                    this.ModelState.AddModelError("Emails", "User email (" + inviteUser.Email + ") is already assigned to existing profile. Please remove it from invitation list.");
                }
            }

            if (partial_success) {
                return "Completed with Errors";
            }
            return "Success";
        }

        /// <summary>
        /// Deletes users by user name through the management service, in list order. The first
        /// unknown name or failed delete returns at once with its message, so users earlier in the
        /// list stay deleted and later ones are not attempted. Exceptions are logged and returned
        /// as "Error: " plus the message.
        /// </summary>
        [Route("DeleteUsers")]
        public string DeleteUsers(List<string> users) {
            var currentUserId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            var currentUser = userManager.FindByIdAsync(currentUserId).GetAwaiter().GetResult();
            var hasRole = userManager.IsInRoleAsync(currentUser, "API").GetAwaiter().GetResult();
            if (!hasRole) {
                LoggingExtension.LogApplication(logger, $"API Service | Username:{currentUser.UserName}, Missing role: API", "Background", userId: User?.FindFirstValue(ClaimTypes.NameIdentifier));
                return "Missing role: API";
            }

            try {
                foreach (var user in users) {
                    logger.LogApplication("Service Controller | Deleting user:" + user, "Background", null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                    var userDel = userManager.FindByNameAsync(user).GetAwaiter().GetResult();
                    if (userDel == null) {
                        logger.LogApplication("Service Controller | User Not Found: " + user, "Background", "Warning", User?.FindFirstValue(ClaimTypes.NameIdentifier));
                        return "User Not Found: " + user;
                    }
                    // The delete goes by the Id of the user found by name.
                    var result = managementService.DeleteUserAsync(userDel.Id).GetAwaiter().GetResult();
                    if (!result.Succeeded) {
                        logger.LogApplication("Service Controller | Error deleting user: " + user + ": " + result.Message, "Background", "Error", User?.FindFirstValue(ClaimTypes.NameIdentifier));
                        return "Error: " + result.Message;
                    }
                }
            } catch (Exception ex) {
                logger.LogApplication("Service Controller | Error deleting users: " + ex.Message, "Background", "Error", User?.FindFirstValue(ClaimTypes.NameIdentifier));
                return "Error: " + ex.Message;
            }

            return "Success";
        }

        /// <summary>
        /// Returns all report assignments, copied into ReportAssignment objects. Unlike most
        /// actions, a failed role check returns an empty list with no marker, and an exception also
        /// returns an empty list, so an empty result on its own does not tell these cases apart.
        /// </summary>
        [Route("GetReportAssignments")]
        public List<ReportAssignment> GetReportAssignments() {
            var currentUserId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            var currentUser = userManager.FindByIdAsync(currentUserId).GetAwaiter().GetResult();
            var hasRole = userManager.IsInRoleAsync(currentUser, "API").GetAwaiter().GetResult();
            if (!hasRole) {
                LoggingExtension.LogApplication(logger, $"API Service | Username:{currentUser.UserName}, Missing role: API", "Background", userId: User?.FindFirstValue(ClaimTypes.NameIdentifier));
                return new List<ReportAssignment>();
            }

            try {
                var list = availableReports.GetAllReportsAssignments(true).ToList();
                List<ReportAssignment> response = new List<ReportAssignment>();

                foreach (var item in list) {
                    // Properties are copied one by one into a new ReportAssignment, so only these
                    // eight reach the caller.
                    response.Add(new ReportAssignment() {
                        Id = item.Id,
                        Name = item.Name,
                        Role = item.Role,
                        Category = item.Category,
                        ConnectionName = item.ConnectionName,
                        Type = item.Type,
                        Description = item.Description,
                        ViewId = item.ViewId });
                }

                LoggingExtension.LogApplication(logger, $"API Service | Returning Report assignments", "Background", userId: User?.FindFirstValue(ClaimTypes.NameIdentifier));
                return response;
            } catch (Exception ex) {
                return new List<ReportAssignment>();
            }
        }

        /// <summary>
        /// Passes every id to the assignment service in a single call, so success or failure is
        /// reported for the whole batch rather than for each id.
        /// </summary>
        [Route("DeleteReportAssignments")]
        public string DeleteReportAssignments(List<int> ReportAssignmentIDs) {
            var currentUserId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            var currentUser = userManager.FindByIdAsync(currentUserId).GetAwaiter().GetResult();
            var hasRole = userManager.IsInRoleAsync(currentUser, "API").GetAwaiter().GetResult();
            if (!hasRole) {
                LoggingExtension.LogApplication(logger, $"API Service | Username:{currentUser.UserName}, Missing role: API", "Background", userId: User?.FindFirstValue(ClaimTypes.NameIdentifier));
                return "Missing role: API";
            }

            try {
                var result = availableReports.DeleteReportsAssignments(ReportAssignmentIDs.ToArray()).GetAwaiter().GetResult();
                if (!result.Succeeded) {
                    logger.LogApplication("API Service | Error deleting Report assignments: " + result.Message, "Background", "Error", User?.FindFirstValue(ClaimTypes.NameIdentifier));
                    return "Error: " + result.Message;
                }
                LoggingExtension.LogApplication(logger, $"API Service | Deleted Report assignments", "Background", userId: User?.FindFirstValue(ClaimTypes.NameIdentifier));
                return "Success";
            } catch (Exception ex) {
                logger.LogApplication("API Service | Error deleting Report assignments: " + ex.Message, "Background", "Error", User?.FindFirstValue(ClaimTypes.NameIdentifier));
                return "Error: " + ex.Message;
            }
        }

        /// <summary>
        /// For each entry, turns comma-separated connection-profile names and role names into their
        /// database ids and adds a report assignment. Names are split on commas without trimming or
        /// dropping empty pieces, so each piece must equal a stored name exactly. The first failed
        /// assignment returns its message, and any exception returns just the bare message. Entries
        /// added before that stay added.
        /// </summary>
        [Route("AddReportAssignments")]
        public string AddReportAssignments(List<NewReportAssignment> newReportAssignments) {
            var currentUserId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            var currentUser = userManager.FindByIdAsync(currentUserId).GetAwaiter().GetResult();
            var hasRole = userManager.IsInRoleAsync(currentUser, "API").GetAwaiter().GetResult();
            if (!hasRole) {
                LoggingExtension.LogApplication(logger, $"API Service | Username:{currentUser.UserName}, Missing role: API", "Background", userId: User?.FindFirstValue(ClaimTypes.NameIdentifier));
                return "Missing role: API";
            }

            try {
                foreach (var newReportAssignment in newReportAssignments) {
                    var connections = newReportAssignment.Connections.Split(",");
                    var roles = newReportAssignment.Roles.Split(",");

                    // IDs are joined as comma-terminated strings and split again below with
                    // RemoveEmptyEntries. For example, profiles 4 and 9 yield "4,9,", which
                    // becomes ["4","9"].
                    var connectionString = "";
                    var rolesString = "";

                    foreach (var connection in connections) {
                        var connectionDatabase = dbContext.ConnectionProfiles.AsQueryable().Where(a => a.ProfileName == connection).FirstOrDefault();
                        connectionString = connectionString + connectionDatabase.ConnectionProfileId.ToString() + ",";
                    }
                    foreach (var role in roles) {
                        var rolesDatabase = dbContext.Roles.AsQueryable().Where(a => a.Name == role).FirstOrDefault();
                        rolesString = rolesString + rolesDatabase.Id + ",";
                    }

                    // Types are passed through as names, with only empty pieces removed. Unlike
                    // PublishReport, they are not checked against the four accepted type names.
                    ReportItem report = new() {
                        Name = newReportAssignment.Name,
                        Connections = connectionString.Split(",", StringSplitOptions.RemoveEmptyEntries),
                        Roles = rolesString.Split(",", StringSplitOptions.RemoveEmptyEntries),
                        Types = newReportAssignment.Types.Split(",", StringSplitOptions.RemoveEmptyEntries),
                        Expiration = newReportAssignment.Expiration,
                        Category = newReportAssignment.Category,
                        Description = newReportAssignment.Description
                    };
                    // Each assignment is added on its own, so a failure here leaves the
                    // assignments from earlier entries in place.
                    var result = availableReports.AddReportAssignment(report).GetAwaiter().GetResult();
                    if (!result.Succeeded) {
                        logger.LogApplication($"{Variables.SERVICE_CONTROLLER} | Error adding New Report Assignment: " + report.Name, "Background", "Error", User?.FindFirstValue(ClaimTypes.NameIdentifier));
                        return "Error adding Report Assignment: " + result.Message;
                    } else {
                        logger.LogApplication($"{Variables.SERVICE_CONTROLLER} | Added New Report Assignment: " + report.Name, "Background", userId: User?.FindFirstValue(ClaimTypes.NameIdentifier));
                    }
                }
                return "Success";
            } catch (Exception ex) {
                return ex.Message;
            }
        }

        /// <summary>
        /// Updates only the Category and Description of the Report row matched by each entry's
        /// Name, overwriting both even when the incoming values are null. A report that is not
        /// found is not an error, and the "Updated report" line is logged whether or not a row
        /// matched. Exceptions for an entry are logged and skipped, so the reply is "Success" in
        /// those cases as well.
        /// </summary>
        [Route("UpdateReportAssignment")]
        public string UpdateReportAssignment(List<UpdateReportAssignment> updateReportAssignments) {
            var currentUserId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            var currentUser = userManager.FindByIdAsync(currentUserId).GetAwaiter().GetResult();
            var hasRole = userManager.IsInRoleAsync(currentUser, "API").GetAwaiter().GetResult();
            if (!hasRole) {
                logger.LogApplication($"API Service | Username:{currentUser.UserName}, Missing role: API", "Background", userId: User?.FindFirstValue(ClaimTypes.NameIdentifier));
                return "Missing role: API";
            }

            try {
                foreach (var reportAssignment in updateReportAssignments) {
                    try {
                        var report = dbContext.Reports.FirstOrDefault(r => r.Name == reportAssignment.Name);

                        if (report != null) {
                            report.Category = reportAssignment.Category;
                            report.Description = reportAssignment.Description;
                            // Saves per report, so updates made before a failing entry stay saved.
                            dbContext.SaveChanges();
                        }

                        logger.LogApplication(Variables.SERVICE_CONTROLLER + " | Updated report: " + reportAssignment.Name, "Background", userId: User?.FindFirstValue(ClaimTypes.NameIdentifier));
                    } catch (Exception e) {
                        logger.LogError(e, "Error: |ServiceController| : " + e.Message);
                    }
                }
                return "Success";
            } catch (Exception ex) {
                return ex.Message;
            }
        }

        /// <summary>
        /// Deletes each named report together with its data storages and view-role links, and
        /// evicts its cached default parameters. All of a report's removals are committed by one
        /// SaveChanges. A failure is logged and the loop moves on to the next name, and the method
        /// always returns "Success".
        /// </summary>
        [Route("DeleteReports")]
        public string DeleteReports(List<string> reports) {
            var currentUserId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            var currentUser = userManager.FindByIdAsync(currentUserId).GetAwaiter().GetResult();
            var hasRole = userManager.IsInRoleAsync(currentUser, "API").GetAwaiter().GetResult();
            if (!hasRole) {
                logger.LogApplication($"API Service | Username:{currentUser.UserName}, Missing role: API", "Background", userId: User?.FindFirstValue(ClaimTypes.NameIdentifier));
                return "Missing role: API";
            }

            foreach (var delReport in reports) {
                try {
                    var report = dbContext.Reports.FirstOrDefault(r => r.Name == delReport);

                    if (report != null) {
                        // Stored results and view-role links point to the report by its ViewId, so
                        // they are gathered by that id and marked for removal in the same unit of
                        // work as the report.
                        var dataStorage = dbContext.DataStorages.AsQueryable().Where(d => d.ReportViewId == report.ViewId).ToList();
                        if (dataStorage.Any()) {
                            dbContext.DataStorages.RemoveRange(dataStorage);
                        }

                        var aspNetViewRoles = dbContext.AspNetViewRoles.AsQueryable().Where(d => d.ViewId == report.ViewId).ToList();
                        if (aspNetViewRoles.Any()) {
                            dbContext.AspNetViewRoles.RemoveRange(aspNetViewRoles);
                        }

                        // The cache key is a fixed prefix followed by the report name, so eviction
                        // only finds entries stored under exactly that prefix-plus-name key.
                        var defaultParametersKey = "PARAMTERS_" + report.Name;
                        var defaultParameters = cache.Get<List<Core.Models.Parameter>>(defaultParametersKey);
                        if (defaultParameters != null) {
                            cache.Remove(defaultParametersKey);
                        }

                        // Marks the report for removal and commits it together with its dependent
                        // rows in one SaveChanges for this report.
                        dbContext.Reports.Remove(report);
                        dbContext.SaveChanges();
                    }
                } catch (Exception e) {
                    logger.LogError(e, "Error: |ManagementService| : " + e.Message);
                }
            }
            return "Success";
        }
    }
}
