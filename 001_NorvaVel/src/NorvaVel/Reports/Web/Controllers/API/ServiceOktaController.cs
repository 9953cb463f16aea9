/*
 * Serves an HTTP API for service accounts. The endpoints list a named user's stored report
 * results, publish report definitions with optional assignments, manage defined fields and each
 * user's defined-field values, and list connection profiles, roles and user names. Each action
 * starts the same way: it resolves the caller from the NameIdentifier claim through UserManager
 * and checks that the caller is in the "API" role. If not, it logs the refusal and returns
 * "Missing role: API" in that action's normal return shape rather than an HTTP error status. Work
 * then goes either straight to WebReportsDatabaseContext or to the injected report, storage,
 * defined-field and management services, whose async calls are waited on synchronously.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Claims;
using System.Text;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.API;
using NorvaVel.Reports.Core.Models.DataService;
using NorvaVel.Reports.Core.Models.DefineFields;
using NorvaVel.Reports.Core.Models.Options;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Web.Controllers.Base;
using NorvaVel.Reports.Web.Extensions;
using NorvaVel.Reports.Web.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace NorvaVel.Reports.Web.Controllers.API
{
    /// <summary>
    /// Okta API endpoints for service accounts
    /// </summary>
    [Authorize]
    [Route("api/[controller]")]
    [ApiController]
    [BindApiUserClaimsFilter]
    public class ServiceOktaController : Controller
    {
        /// <summary>
        /// Used for direct queries and saves against the Reports, ConnectionProfiles, Roles,
        /// DefinedFields and ConnectionProfilesRoles sets, alongside the service calls below.
        /// </summary>
        readonly WebReportsDatabaseContext dbContext;
        readonly ILogger<ServiceOktaController> logger;
        readonly IQueryService queryService;
        readonly IConfiguration config;
        readonly IEncryptionService encryptionService;
        readonly IView viewService;
        readonly IDataStoragesService dataStoragesService;
        readonly IConnectionProfileService connectionProfileService;
        /// <summary>
        /// Used both to identify and role-check the calling account and to look up the target users
        /// named in request bodies.
        /// </summary>
        readonly UserManager<IdentityUser> userManager;
        readonly RoleManager<IdentityRole> roleManager;
        readonly IAvailableReports availableReports;
        readonly IDefinedFieldService definedFieldService;
        readonly IManagementService managementService;
        /// <summary>
        /// Only its IsOkta flag is read, and only in GetUsersList, to decide whether a user sync
        /// may run.
        /// </summary>
        readonly IOptions<AuthenticationOptions> authOptions;
        readonly ISeedData seedData;

        /// <summary>
        /// Only stores the injected dependencies; no action depends on any setup beyond these
        /// assignments.
        /// </summary>
        public ServiceOktaController(IManagementService managementService, WebReportsDatabaseContext dbContext, IAvailableReports availableReports, ILogger<ServiceOktaController> logger, IQueryService queryService,
            IConfiguration config, IEncryptionService encryptionService, IDataStoragesService dataStoragesService, IConnectionProfileService connectionProfileService,
            UserManager<IdentityUser> userManager, RoleManager<IdentityRole> roleManager, IView viewService, IDefinedFieldService definedFieldService, IOptions<AuthenticationOptions> authOptions,
            ISeedData seedData)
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
            this.seedData = seedData;
        }

        /// <summary>
        /// Retrieve the Completed Reports
        /// </summary>
        [Route("CompletedReports")]
        public TableResult CompletedReports([FromBody] ServiceCompletedParameter serviceCompleted)
        {
            // Result holds the table as indented JSON text, not the table object, so callers must
            // deserialize it; Message carries "Success" or the refusal text.
            TableResult result = new TableResult();
            // The five columns are filled by index further down (0 to 4), so their order here must
            // match those indexes.
            var reportsDataTable = new DataTable("Reports");
            reportsDataTable.Columns.Add("Completed");
            reportsDataTable.Columns.Add("Name");
            reportsDataTable.Columns.Add("ID");
            reportsDataTable.Columns.Add("ConProfile");
            reportsDataTable.Columns.Add("Role");

            // The role check applies to the authenticated service account, while the reports
            // listed belong to the user named in the request body.
            var identityUserId = User?.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
            var identityUser = userManager.FindByIdAsync(identityUserId).GetAwaiter().GetResult();
            var serviceRole = userManager.IsInRoleAsync(identityUser, "API").GetAwaiter().GetResult();
            if (!serviceRole)
            {
                // Even on refusal the empty table is serialized into Result, so the client always
                // receives the same JSON shape with just the column set.
                logger.LogApplication("API Service | Username:" + identityUser.UserName + ", Missing role: API", "Background", null, null, 0, null, 97);
                result.Message = "Missing role: API";
                result.Result = Newtonsoft.Json.JsonConvert.SerializeObject(reportsDataTable, Newtonsoft.Json.Formatting.Indented);
                return result;
            }
            // The report owner is found by serviceCompleted.UserName, and user.Result then waits
            // on that lookup before its Id is used below.
            var user = userManager.FindByNameAsync(serviceCompleted.UserName);

            logger.LogApplication("API Controller | Retrieving completed reports", "Background", null, user.Result.Id, 0, null, 74);
            // Storages whose ReportType is "InMemory" are dropped here, and those with an export
            // file type are dropped in the loop. Only stored, non-exported results become rows.
            var dataStorages = dataStoragesService.GetDataStoragesAsync(user.Result.Id).GetAwaiter().GetResult().Where(a => a.ReportType != "InMemory");
            foreach (var item in dataStorages)
            {
                if (item.ExportFileType == null)
                {
                    var dataRow = reportsDataTable.NewRow();
                    // CreationDate fills the "Completed" column, so that column reports when the
                    // stored result was created.
                    dataRow[0] = item.CreationDate;
                    dataRow[1] = item.ReportName;
                    dataRow[2] = item.Id;
                    dataRow[3] = item.ConnectionProfileName;
                    dataRow[4] = item.RoleName;
                    reportsDataTable.Rows.Add(dataRow);
                }
            }
            result.Message = "Success";
            // For two matching storages the JSON is an array of two objects with keys Completed,
            // Name, ID, ConProfile and Role.
            result.Result = Newtonsoft.Json.JsonConvert.SerializeObject(reportsDataTable, Newtonsoft.Json.Formatting.Indented);
            return result;
        }

        [Route("PublishReport")]
        public string PublishReport(PublishParameter view)
        {
            try
            {
                // Everything, including the role check, sits inside the try, so any failure in
                // this action ends in the bare "Error" reply at the end.
                var identityUserId = User?.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
                var identityUser = userManager.FindByIdAsync(identityUserId).GetAwaiter().GetResult();
                var serviceRole = userManager.IsInRoleAsync(identityUser, "API").GetAwaiter().GetResult();
                if (!serviceRole)
                {
                    logger.LogApplication("API Service | Username:" + identityUser.UserName + ", Missing role: API", "Background", null, null, 0, null, 97);
                    return "Missing role: API";
                }

                logger.LogApplication("API Controller | Publishing Report:" + view.viewName, "Background", null, identityUserId, 0, null, 80);

                // Reports are matched by Name, which acts as the publish key: publishing an
                // existing name overwrites that report instead of adding a second one.
                var viewReport = dbContext.Reports.AsQueryable().FirstOrDefault(a => a.Name == view.viewName);
                if (viewReport == null)
                {
                    string newGuid;
                    // Draws GUID strings until one is not already used as a ViewId in Reports, so
                    // the new report's ViewId is unique at the time of the check.
                    do
                    {
                        newGuid = System.Guid.NewGuid().ToString();
                    } while (dbContext.Reports.Any(r => r.ViewId == newGuid));
                    // For a new report, empty or null viewInfo, category and description are
                    // stored as null, and a non-empty viewInfo is stored as its UTF-8 bytes.
                    dbContext.Reports.Add(new Database.Entities.Report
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
                    // For an existing report the definition is always replaced. Category and
                    // description change only when they are sent: null keeps the stored value,
                    // while an empty string overwrites it.
                    viewReport.Definition = Encoding.UTF8.GetBytes(view.viewInfo);
                    if (view.category != null)
                    {
                        viewReport.Category = view.category;
                    }
                    if (view.description != null)
                    {
                        viewReport.Description = view.description;
                    }
                    dbContext.Reports.Update(viewReport);
                }

                // The report is saved before any assignment is attempted, so a failed assignment
                // below still leaves the published definition in place.
                dbContext.SaveChanges();

                // An assignment is made only when roles, conProfiles and reportTypes are all
                // supplied. Otherwise the report is published without one and "Success" is
                // returned.
                if (view.roles != null & view.conProfiles != null & view.reportTypes != null)
                {
                    // Inputs are comma-separated names, and empty entries are dropped, so "A,,B"
                    // gives ["A","B"]. Each name is trimmed before it is looked up.
                    var conProfiles = view.conProfiles.Split(",", StringSplitOptions.RemoveEmptyEntries);
                    var roles = view.roles.Split(",", StringSplitOptions.RemoveEmptyEntries);
                    // Matched IDs are collected into comma-terminated strings and split back into
                    // arrays for ReportItem. For example, profiles with IDs 3 and 7 give "3,7,"
                    // and then ["3","7"].
                    var conProfileString = "";
                    var roleString = "";
                    foreach (var connection in conProfiles)
                    {
                        var conProfile = dbContext.ConnectionProfiles.AsQueryable().FirstOrDefault(a => a.ProfileName == connection.Trim());
                        conProfileString += conProfile.ConnectionProfileId.ToString() + ",";
                    }
                    foreach (var role in roles)
                    {
                        // Roles are matched by name, but the assignment receives each role's Id
                        // rather than its name.
                        var roleGuid = dbContext.Roles.AsQueryable().FirstOrDefault(a => a.Name == role.Trim());
                        roleString += roleGuid.Id + ",";
                    }
                    // Connections and Roles carry IDs resolved above, while Types passes the
                    // report-type names straight from the request, split on commas.
                    var info = new ReportItem()
                    {
                        Name = view.viewName,
                        Connections = conProfileString.Split(",", StringSplitOptions.RemoveEmptyEntries),
                        Roles = roleString.Split(",", StringSplitOptions.RemoveEmptyEntries),
                        Types = view.reportTypes.Split(",", StringSplitOptions.RemoveEmptyEntries),
#nullable disable
                        Expiration = view.numberOfExpDays,
#nullable restore
                        Category = view.category,
                        Description = view.description
                    };
                    // A failed assignment returns the service's own message text instead of
                    // "Success".
                    var result = availableReports.AddReportAssignment(info).GetAwaiter().GetResult();
                    if (!result.Succeeded)
                    {
                        return result.Message;
                    }
                    else
                    {
                        logger.LogApplication("VDMController | Added New Report Assignment: " + info.Name, "Background", null, identityUserId, 0, null, 122);
                        return "Success";
                    }
                }
                return "Success";
            }
            catch (Exception ex)
            {
                // Any exception in the whole action, including the role check, yields the bare
                // string "Error" with no detail and no log entry.
                return "Error";
            }

        }

        /// <summary>
        /// Adds a user defined field to the service
        /// </summary>
        [Route("AddDefinedField")]
        public string AddDefinedField(UDFParameter udf)
        {
            // The role check is outside the try, so it runs before any field processing and its
            // failures are not turned into the error message below.
            var identityUserId = User?.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
            var identityUser = userManager.FindByIdAsync(identityUserId).GetAwaiter().GetResult();
            var serviceRole = userManager.IsInRoleAsync(identityUser, "API").GetAwaiter().GetResult();
            if (!serviceRole)
            {
                logger.LogApplication("API Service | Username:" + identityUser.UserName + ", Missing role: API", "Background", null, null, 0, null, 166);
                return "Missing role: API";
            }
            try
            {
                // With an empty field name nothing is added, yet the action still falls through
                // and returns "Success".
                if (!string.IsNullOrEmpty(udf.definedFieldName))
                {
                    // Each of the three inputs goes through ClearSQLInjection. When found is set
                    // the detection is logged, but processing continues with the returned value,
                    // so the cleaned text rather than the raw input is stored.
                    var sqlString = StringExtension.ClearSQLInjection(udf.definedFieldName);
                    if (sqlString.found)
                    {
                        logger.LogApplication($"{"ManagementController"} | SQL Injection detected. " + sqlString.Message, "WebReports", null, User?.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier), 0, null, 406);
                    }
                    udf.definedFieldName = sqlString.value;
                    var definedfieldString = StringExtension.ClearSQLInjection(udf.queryIdentifier);
                    if (definedfieldString.found)
                    {
                        logger.LogApplication($"{"ManagementController"} | SQL Injection detected. " + definedfieldString.Message, "WebReports", null, User?.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier), 0, null, 407);
                    }
                    // Question marks are also removed from the query identifier after cleaning; if
                    // cleaning returns "a?b", the stored identifier is "ab".
                    udf.queryIdentifier = definedfieldString.value.Replace("?", string.Empty);
                    var definedfieldDescString = StringExtension.ClearSQLInjection(udf.definedFieldDesc);
                    if (definedfieldDescString.found)
                    {
                        logger.LogApplication($"{"ManagementController"} | SQL Injection detected. " + definedfieldDescString.Message, "WebReports", null, User?.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier), 0, null, 408);
                    }
                    udf.definedFieldDesc = definedfieldDescString.value;
                    // The field is created through definedFieldService with the cleaned name,
                    // query identifier and description.
                    definedFieldService.AddDefineField(udf.definedFieldName, udf.queryIdentifier, udf.definedFieldDesc);
                    logger.LogApplication($"{"ManagementController"} | Added defined field: " + udf.definedFieldName, "Background", null, identityUserId, 0, null, 158);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and returned with the exception message, so the caller gets
                // the reason as plain text.
                logger.LogApplication($"{"ManagementController"} | Error adding defined field: {udf.definedFieldName}: {ex.Message}", "Background", "Error", identityUserId, 0, null, 144);
                return "Error adding defined Field: " + ex.Message;
            }
            return "Success";
        }

        /// <summary>
        /// Deletes a defined field from the service
        /// </summary>
        [Route("DelDefinedField")]
        public string DelDefinedField(UDFParameter udf)
        {
            var identityUserId = User?.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
            var identityUser = userManager.FindByIdAsync(identityUserId).GetAwaiter().GetResult();
            var serviceRole = userManager.IsInRoleAsync(identityUser, "API").GetAwaiter().GetResult();
            if (!serviceRole)
            {
                logger.LogApplication("API Service | Username:" + identityUser.UserName + ", Missing role: API", "Background", null, null, 0, null, 167);
                return "Missing role: API";
            }
            // The field is located by exact Name before the try. A missing field or empty name
            // falls through to the "Could not find" reply.
            var adb = dbContext.DefinedFields.FirstOrDefault(f => f.Name == udf.definedFieldName);

            try
            {
                if (!string.IsNullOrEmpty(udf.definedFieldName) && adb != null)
                {
                    // Deletion goes through definedFieldService by the row's Id rather than
                    // removing it from the context here.
                    definedFieldService.Delete(adb.Id);
                    logger.LogApplication($"{"ManagementController"} | deleted defined field: {adb.Id}:{adb.Name}", "WebReports", null, identityUserId, 0, null, 162);
                    return "Success";
                }
                return "Could not find defined field: " + udf.definedFieldName;
            }
            catch (Exception ex)
            {
                // This handler is reached only after the not-null check has passed, since nothing
                // before it in the try can throw, so adb is set here.
                logger.LogApplication($"{"ManagementController"} | Error deleting defined field: {adb.Id}:{adb.Name}. Error: {ex.Message}", "WebReports", "Error", identityUserId, 0, null, 163);
                return "Error deleting defined Field:" + adb.Name + ": " + ex.Message;
            }
        }

        /// <summary>
        /// Updates a defined field in the service
        /// </summary>
        [Route("UpdateDefineField")]
        public string UpdateDefineField(UDFParameter udf)
        {
            var identityUserId = User?.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
            var identityUser = userManager.FindByIdAsync(identityUserId).GetAwaiter().GetResult();
            var serviceRole = userManager.IsInRoleAsync(identityUser, "API").GetAwaiter().GetResult();
            if (!serviceRole)
            {
                logger.LogApplication("API Service | Username:" + identityUser.UserName + ", Missing role: API", "Background", null, null, 0, null, 168);
                return "Missing role: API";
            }
            try
            {
                // The field is found by the name in the request, so the name itself cannot be
                // changed this way: assigning it back below keeps the same value. Only the query
                // identifier and description are updated.
                var updateDF = dbContext.DefinedFields.FirstOrDefault(f => f.Name == udf.definedFieldName);
                if (updateDF != null)
                {
                    updateDF.Name = udf.definedFieldName;
                    // The query identifier gets the same cleaning and "?" removal as in
                    // AddDefinedField, while the description is stored exactly as sent.
                    var definedfieldString = StringExtension.ClearSQLInjection(udf.queryIdentifier);
                    if (definedfieldString.found)
                    {
                        logger.LogApplication($"{"ManagementController"} | SQL Injection detected. " + definedfieldString.Message, "WebReports", null, User?.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier), 0, null, 407);
                    }
                    updateDF.QueryIdentifier = definedfieldString.value.Replace("?", string.Empty);
                    updateDF.Description = udf.definedFieldDesc;
                    // Changes are saved directly through the context here, unlike add and delete,
                    // which go through definedFieldService.
                    dbContext.SaveChanges();
                    logger.LogApplication("DefinedFieldService | Updated defined field: " + udf.definedFieldName + " ", "WebReports", null, identityUserId, 0, null, 160);
                    return "Success";
                }
                return "Could not find defined field:" + udf.definedFieldName;
            }
            catch (Exception ex)
            {
                logger.LogApplication($"{"DefinedFieldService"} | Error updating defined field: {udf.definedFieldName}: {ex.Message}", "WebReports", "Error", identityUserId, 0, null, 161);
                return "Error updating defined field: " + udf.definedFieldName + ": " + ex.Message;
            }
        }

        [Route("SetUserDefinedField")]
        public string SetUserDefinedField(UDFParameter udf)
        {
            // As in the other actions, the caller must hold the "API" role; the user whose value
            // is set comes from udf.user.
            var identityUserId = User?.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
            var identityUser = userManager.FindByIdAsync(identityUserId).GetAwaiter().GetResult();
            var serviceRole = userManager.IsInRoleAsync(identityUser, "API").GetAwaiter().GetResult();
            if (!serviceRole)
            {
                logger.LogApplication("API Service | Username:" + identityUser.UserName + ", Missing role: API", "Background", null, null, 0, null, 169);
                return "Missing role: API";
            }
            // An unknown user name is reported back as text instead of throwing.
            var user = userManager.FindByNameAsync(udf.user).GetAwaiter().GetResult();
            if (user == null)
            {
                return "User Not Found: " + udf.user;
            }
            // The management model for the target user is what UpdateUserAsync finally receives;
            // userModel is built from its properties to work on the value list.
            var userManage = managementService.GetUserAsync(user.Id).GetAwaiter().GetResult();

            var userModel = new UserUpdateViewModel
            {
                Name = userManage.Name,
                Email = userManage.Email,
                Roles = userManage.Role,
                UserId = userManage.CurrentId,
                DefineFields = userManage.DefineFields,
                SelectedDefineFieldsIds = userManage.SelectedDefineFieldsIds,
                NewDefineFieldsIds = userManage.NewDefineFieldsIds
            };

            // Both branches need the defined field to exist by name. The first edits an existing
            // value list, and the second starts a new list holding just this field.
            if (userModel.NewDefineFieldsIds != null && userModel.NewDefineFieldsIds.Any())
            {
                var df = dbContext.DefinedFields.FirstOrDefault(f => f.Name == udf.definedFieldName);
                if (df == null)
                {
                    return "Could not find defined field: " + udf.definedFieldName;
                }
                // Items are keyed by IdExp, which holds the defined field's Id. A matching item
                // has its Value replaced, so setting the same field twice updates it rather than
                // adding a duplicate.
                Item definedField = userModel.NewDefineFieldsIds.FirstOrDefault(f => f.IdExp == df.Id);
                if (definedField != null)
                {
                    var sqlString = StringExtension.ClearSQLInjection(udf.value);
                    if (sqlString.found)
                    {
                        logger.LogApplication($"{"ManagementController"} | SQL Injection detected. " + sqlString.Message, "WebReports", null, User?.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier), 0, null, 416);
                    }
                    // The cleaned value is written onto the item found in
                    // userModel.NewDefineFieldsIds.
                    definedField.Value = sqlString.value;
                }
                else
                {
                    var valueString = StringExtension.ClearSQLInjection(udf.value);
                    if (valueString.found)
                    {
                        logger.LogApplication($"{"ManagementController"} | SQL Injection detected. " + valueString.Message, "WebReports", null, User?.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier), 0, null, 417);
                    }
                    // When the field has no value yet, a new item with the cleaned value is
                    // appended and the list is assigned back to userManage before saving.
                    userModel.NewDefineFieldsIds.Add(new Core.Models.Item { IdExp = df.Id, Value = valueString.value });
                    userManage.NewDefineFieldsIds = userModel.NewDefineFieldsIds;
                }
            }
            else
            {
                // A user with no values, or with a null list, gets a fresh list containing only
                // this field's item.
                userModel.NewDefineFieldsIds = new();
                var df = dbContext.DefinedFields.FirstOrDefault(f => f.Name == udf.definedFieldName);
                if (df == null)
                {
                    return "Could not find defined field: " + udf.definedFieldName;
                }
                var sqlString = StringExtension.ClearSQLInjection(udf.value);
                if (sqlString.found)
                {
                    logger.LogApplication($"{"ManagementController"} | SQL Injection detected. " + sqlString.Message, "WebReports", null, User?.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier), 0, null, 418);
                }
                userModel.NewDefineFieldsIds.Add(new Core.Models.Item { IdExp = df.Id, Value = sqlString.value });
                userManage.NewDefineFieldsIds = userModel.NewDefineFieldsIds;
            }
            // The update goes through managementService. A failed result is logged and returned as
            // "Error: " followed by the service message.
            var result = managementService.UpdateUserAsync(userManage).GetAwaiter().GetResult();
            if (!result.Succeeded)
            {
                logger.LogApplication($"{"ManagementController"} | Error updating user: " + user.UserName, "Background", "Error", User?.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier), 0, null, 145);
                return "Error: " + result.Message;
            }

            logger.LogApplication($"{"ManagementController"} | Updated user: " + user.UserName, "Background", null, User?.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier), 0, null, 146);
            return "Success";
        }

        [Route("RemoveUserDefinedField")]
        public string RemoveUserDefinedField(UDFParameter udf)
        {
            // As in the other actions, the caller must hold the "API" role; the user whose value
            // is removed comes from udf.user.
            var identityUserId = User?.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
            var identityUser = userManager.FindByIdAsync(identityUserId).GetAwaiter().GetResult();
            var serviceRole = userManager.IsInRoleAsync(identityUser, "API").GetAwaiter().GetResult();
            if (!serviceRole)
            {
                logger.LogApplication("API Service | Username:" + identityUser.UserName + ", Missing role: API", "Background", null, null, 0, null, 170);
                return "Missing role: API";
            }
            var user = userManager.FindByNameAsync(udf.user).GetAwaiter().GetResult();
            if (user == null)
            {
                return "User Not Found: " + udf.user;
            }
            // The management model loaded here is the object saved at the end, after its
            // selected-field IDs are rebuilt.
            var userManage = managementService.GetUserAsync(user.Id).GetAwaiter().GetResult();

            var userModel = new UserUpdateViewModel
            {
                Name = userManage.Name,
                Email = userManage.Email,
                Roles = userManage.Role,
                UserId = userManage.CurrentId,
                DefineFields = userManage.DefineFields,
                SelectedDefineFieldsIds = userManage.SelectedDefineFieldsIds,
                NewDefineFieldsIds = userManage.NewDefineFieldsIds
            };

            // Only a user that already has values is changed. An unknown field name returns "Could
            // not find defined field", while a field the user has no value for removes nothing.
            if (userModel.NewDefineFieldsIds != null && userModel.NewDefineFieldsIds.Any())
            {
                var df = dbContext.DefinedFields.FirstOrDefault(f => f.Name == udf.definedFieldName);
                if (df == null)
                {
                    return "Could not find defined field: " + udf.definedFieldName;
                }
                Item definedField = userModel.NewDefineFieldsIds.FirstOrDefault(f => f.IdExp == df.Id);
                userModel.NewDefineFieldsIds.Remove(definedField);
            }
            // SelectedDefineFieldsIds is rebuilt from the remaining items' IdExp values, or set to
            // null when none remain; items with IdExp 2 and 5 give [2,5].
            if (userManage.NewDefineFieldsIds == null || userManage.NewDefineFieldsIds.Count == 0)
                userManage.SelectedDefineFieldsIds = null;
            else
                userManage.SelectedDefineFieldsIds = userManage.NewDefineFieldsIds.Select(f => f.IdExp).ToArray();
            // The update is saved through managementService either way, even when no item was
            // removed.
            var result = managementService.UpdateUserAsync(userManage).GetAwaiter().GetResult();
            if (!result.Succeeded)
            {
                logger.LogApplication($"{"ManagementController"} | Updated user: " + user.UserName, "Background", "Error", User?.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier), 0, null, 145);
                return "Error: " + result.Message;
            }

            logger.LogApplication($"{"ManagementController"} | Updated user: " + user.UserName, "Background", null, User?.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier), 0, null, 146);
            return "Success";
        }

        [Route("UserDefinedFields")]
        public DefinedFieldResult UserDefinedFields()
        {
            // The list is created up front, so refusal and error replies carry an empty
            // DefinedFields list rather than null.
            DefinedFieldResult result = new DefinedFieldResult() { DefinedFields = new List<UDF>() };
            try
            {
                var identityUserId = User?.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
                var identityUser = userManager.FindByIdAsync(identityUserId).GetAwaiter().GetResult();
                var serviceRole = userManager.IsInRoleAsync(identityUser, "API").GetAwaiter().GetResult();
                if (!serviceRole)
                {
                    logger.LogApplication("API Service | Username:" + identityUser.UserName + ", Missing role: API", "Background", null, null, 0, null, 170);
                    result.Message = "Missing role: API";
                    return result;
                }
                logger.LogApplication("API Controller | Retrieving Defined Fields", "Background", null, null, 0, null, 149);
                // The cast needs GetAll to return a List<DefinedField> at run time; anything else
                // throws and comes back as "Error: " plus the message.
                var definedFields = (List<DefinedField>)definedFieldService.GetAll();
                foreach (var definedField in definedFields)
                {
                    // Only name, description and query identifier are sent; Description is exposed
                    // as Desc.
                    result.DefinedFields.Add(new UDF { Name = definedField.Name, Desc = definedField.Description, QueryIdentifier = definedField.QueryIdentifier });
                }
                result.Message = "Success";
                return result;
            }
            catch (Exception ex)
            {
                result.Message = "Error: " + ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Retrieve an list list of connection profile owned by the user
        /// </summary>
        /// <returns>List of string</returns>
        [Route("Connections")]
        public List<string> Connections()
        {
            try
            {
                // The caller's own id serves both for the role check and as the owner whose
                // connection profiles are listed.
                var userId = User?.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
                var identityUser = userManager.FindByIdAsync(userId).GetAwaiter().GetResult();
                var serviceRole = userManager.IsInRoleAsync(identityUser, "API").GetAwaiter().GetResult();
                if (!serviceRole)
                {
                    logger.LogApplication("API Service | Username:" + identityUser.UserName + ", Missing role: API", "Background", null, null, 0, null, 99);
                    List<string> result = new() { "Missing role: API" };
                    return result;
                }
                logger.LogApplication("API Controller | Retrieving connections", "Background", null, null, 0, null, 72);
                // Profile-role rows are filtered by the caller's user id in the query, while all
                // profiles are loaded and matched in memory.
                var cpr = dbContext.ConnectionProfilesRoles.Where(c => c.UserId == userId)?.ToList();
                var connections = dbContext.ConnectionProfiles.ToList();

                List<string> conProfile = new();
                // Each row is resolved to a profile name, and rows pointing at no existing profile
                // are skipped. Two rows for the same profile add its name twice.
                for (int i = 0; i <= cpr.Count - 1; i++)
                {
                    var cProfile = connections.Where(c => c.ConnectionProfileId == cpr[i].ConnectionProfileId).FirstOrDefault();
                    if (cProfile != null)
                        conProfile.Add(cProfile.ProfileName);
                }
                return conProfile;
            }
            catch (Exception ex)
            {
                // Failures return an empty list, so an empty reply can mean either no profiles or
                // an error.
                logger.LogApplication("ErrorVDMController | Error retrieving connections: " + ex.Message, "Background", null, null, 0, null, 65);
                return new List<string>();
            }
        }

        [Route("Roles")]
        public List<string> Roles()
        {
            try
            {
                var userId = User?.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
                var identityUser = userManager.FindByIdAsync(userId).GetAwaiter().GetResult();
                var serviceRole = userManager.IsInRoleAsync(identityUser, "API").GetAwaiter().GetResult();
                if (!serviceRole)
                {
                    logger.LogApplication("API Service | Username:" + identityUser.UserName + ", Missing role: API", "Background", null, null, 0, null, 147);
                    // The refusal text is returned as the only list item, so clients must tell it
                    // apart from a real role name.
                    List<string> result = new() { "Missing role: API" };
                    return result;
                }
                logger.LogApplication("API Controller | Retrieving roles", "Background", null, null, 0, null, 173);
                // Every role in the role store is returned, not filtered by the caller or any
                // user.
                List<IdentityRole> roles = roleManager.Roles.ToList();
                List<string> usersRoles = new();
                for (int i = 0; i <= roles.Count - 1; i++)
                {
                    usersRoles.Add(roles[i].Name);
                }
                return usersRoles;
            }
            catch (Exception ex)
            {
                // Errors are logged and return an empty list, matching the Connections action.
                logger.LogApplication("ErrorVDMController | Error retrieving connections: " + ex.Message, "Background", null, null, 0, null, 149);
                return new List<string>();
            }
        }

        [Route("GetUsersList")]
        public IList<string> GetUsersList(OktaGetUsers oktaGetUsers)
        {
            var identityUserId = User?.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
            var identityUser = userManager.FindByIdAsync(identityUserId).GetAwaiter().GetResult();
            var serviceRole = userManager.IsInRoleAsync(identityUser, "API").GetAwaiter().GetResult();
            if (!serviceRole)
            {
                logger.LogApplication("API Service | Username:" + identityUser.UserName + ", Missing role: API", "Background", null, null, 0, null, 147);
                // As in Roles, the refusal comes back as a single list entry rather than an error
                // status.
                List<string> result = new() { "Missing role: API" };
                return result;
            }
            List<string> usersRoles = new();
            // A user sync runs only when the request sets UpdateUsers and the IsOkta option is on,
            // and it is started before the names are read.
            if (oktaGetUsers.UpdateUsers && authOptions.Value.IsOkta)
            {
                seedData.SyncUsersFromOkta();
            }
            // Returns the user name of every account in the user store, with no filtering by role
            // or caller.
            usersRoles = userManager.Users.Select(u => u.UserName).ToList();

            return usersRoles;
        }
    }
}
