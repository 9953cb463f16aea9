/*
 * Serves an authenticated JSON API over report definitions, completed report outputs, defined
 * fields and connection-profile queries. Most query endpoints look up the connection profile by
 * name and require a ConnectionProfilesRoles row linking the caller's NameIdentifier claim to that
 * profile; without one they return a "Permission Denied" message. Once past that check, they call
 * the query service and return its output as indented JSON inside a TableResult. UserUDF and
 * CompletedReports instead take an encrypted user name in the body and decrypt it with the
 * WRXValue setting. PublishReport saves the report row before it optionally builds a role,
 * connection and type assignment.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models.DataService;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.DefineFields;
using NorvaVel.Reports.Core.Models.Views;
using NorvaVel.Reports.Services;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Database.Entities;
using NorvaVel.Reports.Web.Models;
using Result = NorvaVel.Reports.Core.Models.DataService.TableResult;
using Parameter = NorvaVel.Reports.Core.Models.DataService.Parameter;
using System.Data.Common;

namespace NorvaVel.Reports.Web.Controllers.API
{
    /// <summary>
    /// Authorize covers every action, and the route template gives paths such as
    /// api/VDM/Connections. The actions declare no HTTP verb attribute, so each one answers any
    /// method on its route.
    /// </summary>
    [Authorize]
    [Route("api/[controller]")]
    [ApiController]
    public class VDMController : Controller
    {
        /// <summary>
        /// Queried directly for reports, connection profiles, profile-role assignments and identity
        /// roles, alongside the injected services.
        /// </summary>
        private readonly WebReportsDatabaseContext dbContext;
        private readonly ILogger<VDMController> logger;
        private readonly IQueryService queryService;
        private readonly IConfiguration config;
        private readonly IEncryptionService encryptionService;
        private readonly IView viewService;
        private readonly IDataStoragesService dataStoragesService;
        private readonly IConnectionProfileService connectionProfileService;
        private readonly IDefinedFieldService definedFieldService;
        private readonly UserManager<IdentityUser> userManager;
        /// <summary>
        /// Used only by PublishReport, to record which roles, connections and types a published
        /// report is assigned to.
        /// </summary>
        private readonly IAvailableReports availableReports;


        /// <summary>
        /// The constructor only stores the injected dependencies; it does no work of its own.
        /// </summary>
        public VDMController(WebReportsDatabaseContext dbContext, IAvailableReports availableReports, ILogger<VDMController> logger, IQueryService queryService, IConfiguration config, IEncryptionService encryptionService, IDataStoragesService dataStoragesService, IConnectionProfileService connectionProfileService, IDefinedFieldService definedFieldService, UserManager<IdentityUser> userManager, IView viewService)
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
            this.definedFieldService = definedFieldService;
        }

        /// <summary>
        /// Returns a fixed string. Because the controller requires authorization, a "Success" reply
        /// also shows that the caller's credentials were accepted.
        /// </summary>
        [Route("TestConnection")]
        public string TestConnection()
        {
            return "Success";
        }

        [Route("Connections")]
        public List<string> Connections()
        {
            var userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            try
            {
                logger.LogApplication("API Controller | Retrieving connections", userId: userId);
                // Gets one assignment row per profile granted to the caller. All profiles are then
                // loaded once and matched in memory, so the loop issues no further queries. An
                // assignment whose profile no longer exists is skipped, and duplicate assignments
                // give duplicate names.
                List<ConnectionProfileRole> connectionsRoles = dbContext.ConnectionProfilesRoles.Where(c => c.UserId == userId)?.ToList();
                List<ConnectionProfile> conProfiles = dbContext.ConnectionProfiles.ToList();
                List<string> connNames = new List<string>();
                for (var i = 0; i <= connectionsRoles.Count - 1; i++)
                {
                    var conProfile = conProfiles.Where(c => c.ConnectionProfileId == connectionsRoles[i].ConnectionProfileId).FirstOrDefault();
                    if (conProfile != null)
                    {
                        connNames.Add(conProfile.ProfileName);
                    }
                }

                return connNames;
            }
            catch (Exception e)
            {
                // Any failure is logged and turned into an empty list, so the caller sees the same
                // result as a user who has no profiles.
                logger.LogApplication($"ErrorVDMController | Error retrieving connections: {e.Message}", userId: userId);
                return new List<string>();
            }
        }

        [Route("UDFS")]
        public List<string> UDFS()
        {
            var userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            try
            {
                logger.LogApplication($"API Controller | Retrieving defined fields", userId: userId);
                // Returns only each field's QueryIdentifier, in the order GetAll yields them; the
                // values are not included.
                IEnumerable<DefinedField> definedFields = definedFieldService.GetAll();
                List<string> DefinedFieldIds = new List<string>();
                foreach (var definedField in definedFields)
                {
                    DefinedFieldIds.Add(definedField.QueryIdentifier);
                }

                return DefinedFieldIds;
            }
            catch (Exception e)
            {
                logger.LogApplication($"ErrorVDMController | Error retrieving defined fields: {e.Message}", userId: userId);
                return new List<string>();
            }
        }

        [Route("UserUDF")]
        public List<VDMDefinedField> UserUDF([FromBody] LoginViewModel model)
        {
            List<VDMDefinedField> fields = new List<VDMDefinedField>();
            try
            {
                logger.LogApplication($"API Controller | Prepping to retrieve user's defined fields.");
                // The posted UserName is decrypted with the configured WRXValue setting. An empty
                // result falls back to the id in the caller's own claims. Each lookup is blocked
                // on through .Result.
                string user = encryptionService.Decrypt(model.UserName, config.GetValue<string>("WRXValue"));
                logger.LogApplication($"API Controller | User Identified: {user}.");
                Task<IdentityUser> UDFUser;
                if (string.IsNullOrEmpty(user))
                {
                    UDFUser = userManager.FindByIdAsync(User?.FindFirstValue(ClaimTypes.NameIdentifier));
                    logger.LogApplication($"API Controller | User empty, attempting to retrieve from claims: {UDFUser?.Result.UserName}.");
                }
                else
                {
                    UDFUser = userManager.FindByNameAsync(user);
                    logger.LogApplication($"API Controller | Retrieving User from model: {UDFUser?.Result.UserName}.");
                    if (UDFUser == null)
                    {
                        UDFUser = userManager.FindByIdAsync(User?.FindFirstValue(ClaimTypes.NameIdentifier));
                        logger.LogApplication($"API Controller | User empty from model, attempting to retrieve from claims: {UDFUser?.Result.UserName}.");
                    }
                }
                // If no user is found, Result is null and reading Id throws; the catch below then
                // returns the list, which is still empty at that point.
                logger.LogApplication($"API Controller | Retrieving user defined fields for user. {UDFUser?.Result.Id}", userId: UDFUser.Result.Id);
                // Only fields that have at least one user value are returned, and only the first
                // value is used. For example, a field with values "A" and "B" yields QueryValue
                // set to its identifier and Value "A".
                var definedFields = definedFieldService.GetAll(UDFUser.Result.Id);
                foreach (var field in definedFields)
                {
                    if (field.UserDefinedFields.Count > 0)
                    {
                        VDMDefinedField newField = new VDMDefinedField();
                        newField.QueryValue = field.QueryIdentifier;
                        newField.Value = field.UserDefinedFields.FirstOrDefault().Value;
                        fields.Add(newField);
                    }
                }

                return fields;
            }
            catch (Exception e)
            {
                // The list is declared outside the try, so anything added before the failure is
                // still returned.
                logger.LogApplication($"API Controller | Error Retrieving user defined fields for user. {e.Message}", "Background", "Error");
                return fields;
            }
        }

        /// <summary>
        /// Lists every Report row and does not filter by the caller. Newtonsoft writes the
        /// DataTable as an array of objects keyed by column name, e.g.
        /// [{"Name":"x","Category":"y","Description":"z"}].
        /// </summary>
        [Route("Reports")]
        public TableResult Reports()
        {
            var userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            Result result = new Result();
            List<Report> views = dbContext.Reports.ToList();
            DataTable dt = new DataTable("Reports");
            dt.Columns.Add("Name");
            dt.Columns.Add("Category");
            dt.Columns.Add("Description");
            for (var i = 0; i <= views.Count - 1; i++)
            {
                DataRow dr = dt.NewRow();
                dr[0] = views[i].Name;
                dr[1] = views[i].Category;
                dr[2] = views[i].Description;
                dt.Rows.Add(dr);
            }
            result.Message = "Success";
            result.Result = JsonConvert.SerializeObject(dt, Formatting.Indented);
            logger.LogApplication("API Controller | Retrieving reports", userId: userId);
            return result;
        }

        [Route("CompletedReports")]
        public TableResult CompletedReports([FromBody] LoginViewModel model)
        {

            // The user comes from the decrypted body value, while the Admin check in
            // GetOpenCompletedDataStorages reads the request's claims principal.
            string user = encryptionService.Decrypt(model.UserName, config.GetValue<string>("WRXValue"));
            Task<IdentityUser> guidUser = userManager.FindByNameAsync(user);
            TableResult result = new TableResult();
            logger.LogApplication("API Controller | Retrieving completed reports", userId: guidUser.Result.Id);
            //query all the view and their storage
            var viewStorages = GetOpenCompletedDataStorages(guidUser.Result.Id).ToList();
            // Missing user names are resolved in one batched lookup before the loop, rather than
            // one query per row.
            var completedReportUserNames = GetCompletedReportUserNames(viewStorages);
            DataTable dt = new DataTable("Reports");
            dt.Columns.Add("Completed");
            dt.Columns.Add("Name");
            dt.Columns.Add("Username");
            dt.Columns.Add("ID");
            dt.Columns.Add("ConProfile");
            dt.Columns.Add("Role");

            foreach (var item in viewStorages)
            {
                // Storages that have an ExportFileType set are left out of the list.
                if (item.ExportFileType == null)
                {
                    DataRow dr = dt.NewRow();
                    // Cells are filled by index, so the order here must match the order in which
                    // the columns were added above.
                    dr[0] = item.CreationDate;
                    dr[1] = item.ReportName;
                    dr[2] = GetCompletedReportUserName(item, completedReportUserNames);
                    dr[3] = item.Id;
                    dr[4] = item.ConnectionProfileName;
                    dr[5] = item.RoleName;

                    dt.Rows.Add(dr);
                }
            }
            result.Message = "Success";
            result.Result = JsonConvert.SerializeObject(dt, Formatting.Indented);
            return result;
        }

        private IEnumerable<DataStorageViewModel> GetOpenCompletedDataStorages(string userId)
        {
            // Admin is checked on the current claims principal, not on the userId argument. An
            // admin gets storages across the full DateTime range; any other user goes through the
            // per-user async call, which is blocked on synchronously.
            var isAdmin = User?.IsInRole("Admin") ?? false;
            var reports = isAdmin
                ? dataStoragesService.GetDataStorages(DateTime.MinValue, DateTime.MaxValue)
                : dataStoragesService.GetDataStoragesAsync(userId).GetAwaiter().GetResult();

            // The Where is deferred, so callers enumerate it. OpenCompletedReport relies on this
            // for its permission check, and its Any stops at the first match.
            return reports.Where(a => a.ReportType != "InMemory");
        }

        private Dictionary<string, string> GetCompletedReportUserNames(IEnumerable<DataStorageViewModel> completedReports)
        {
            // Only storages that have a UserId but no stored UserName need a lookup; duplicates
            // are collapsed by Distinct.
            var userIds = completedReports
                .Where(a => !string.IsNullOrEmpty(a.UserId) && string.IsNullOrEmpty(a.UserName))
                .Select(a => a.UserId!)
                .Distinct()
                .ToList();

            // When every row already carries a name, this returns an empty dictionary without
            // querying the user store.
            if (userIds.Count == 0)
            {
                return new Dictionary<string, string>();
            }

            // Reads users through WhereEqualsAny over the collected ids and keys the result by Id,
            // for lookup in GetCompletedReportUserName.
            return userManager.Users
                .WhereEqualsAny(userIds, a => a.Id)
                .ToDictionary(a => a.Id, a => a.UserName!);
        }

        private static string GetCompletedReportUserName(DataStorageViewModel report, Dictionary<string, string> userNames)
        {
            // A stored UserName wins. Otherwise the UserId is looked up in the dictionary, and
            // anything else gives "". For example, UserName null and UserId "u1" mapped to "ann"
            // gives "ann"; an unmapped id gives "".
            if (!string.IsNullOrEmpty(report.UserName))
            {
                return report.UserName;
            }

            return !string.IsNullOrEmpty(report.UserId) && userNames.TryGetValue(report.UserId, out var userName)
                ? userName ?? ""
                : "";
        }

        [Route("SendQuery")]
        public TableResult SendQuery(Parameter parameter)
        {
            Result result = new Result();
            var userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            var conProfile = connectionProfileService.GetConnectionProfile(parameter.ConnectionName);
            // The profile lookup and the permission check run before the try, so an exception here
            // is not turned into an "Error:" message.
            List<ConnectionProfileRole> connectionsRoles = dbContext.ConnectionProfilesRoles.Where(c => c.UserId == userId && c.ConnectionProfileId == conProfile.ConnectionProfileId)?.ToList();
            if (connectionsRoles.Count == 0)
            {
                result.Message = "Permission Denied";
                return result;
            }

            logger.LogApplication("API Controller | Prepping Query", userId: userId);
            try
            {
                // ConnectionType is set on a fresh result before SendQuery receives it. The object
                // SendQuery returns replaces it.
                result = new Result() { ConnectionType = conProfile.ConnectionType };
                result = queryService.SendQuery(result, parameter.ConnectionName, parameter.Query, false, userId);
                // The schema is kept only when the X-WebReports-Result-Schema header is exactly
                // "1". A missing header reads as an empty string, so the schema is dropped.
                if (this.Request.Headers["X-WebReports-Result-Schema"].ToString() != "1") result.Schema = null;
                return result;
            }
            catch (Exception e)
            {
                var message = e.Message;
                // If SendQuery throws, result is still the fresh object from above, so the error
                // reply still carries the profile's ConnectionType.
                result.Message = "Error: " + message;
                return result;
            }
        }

        [Route("GetSchema")]
        public TableResult GetSchema(Parameter parameter)
        {
            var userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            logger.LogApplication("API Controller | GetSchema", userId: userId);
            Result result = new Result();
            var conProfile = connectionProfileService.GetConnectionProfile(parameter.ConnectionName);
            List<ConnectionProfileRole> connectionsRoles = dbContext.ConnectionProfilesRoles.Where(c => c.UserId == userId && c.ConnectionProfileId == conProfile.ConnectionProfileId)?.ToList();
            if (connectionsRoles.Count == 0)
            {
                result.Message = "Permission Denied";
                return result;
            }
            // The case-sensitive value "Columns" selects the column lookup, which also uses
            // TableSchema and TableName. Any other TableType is passed straight to GetSchema.
            if (parameter.TableType == "Columns")
                try
                {
                    // Serialization happens inside the try, so a serialization failure is also
                    // reported as an "Error:" message.
                    result = new Result() { ConnectionType = conProfile.ConnectionType, Result = JsonConvert.SerializeObject(queryService.GetSchemaColumns(parameter.ConnectionName, parameter.TableType, parameter.TableSchema, parameter.TableName), Formatting.Indented) };
                    result.Message = "Success";
                    return result;
                }
                catch (Exception e)
                {
                    var message = e.Message;
                    result.Message = "Error: " + message;
                    return result;
                }
            else
                try
                {
                    result = new Result() { ConnectionType = conProfile.ConnectionType, Result = JsonConvert.SerializeObject(queryService.GetSchema(parameter.ConnectionName, parameter.TableType), Formatting.Indented) };
                    result.Message = "Success";
                    return result;
                }
                catch (Exception e)
                {
                    var message = e.Message;
                    result.Message = "Error: " + message;
                    return result;
                }
        }

        [Route("GetDataSourceInformation")]
        public TableResult GetDataSourceInformation(Parameter parameter)
        {
            var userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            logger.LogApplication("API Controller | Retrieving DataSource Information", userId: userId);
            Result result = new Result();
            var conProfile = connectionProfileService.GetConnectionProfile(parameter.ConnectionName);
            List<ConnectionProfileRole> connectionsRoles = dbContext.ConnectionProfilesRoles.Where(c => c.UserId == userId && c.ConnectionProfileId == conProfile.ConnectionProfileId)?.ToList();
            if (connectionsRoles.Count == 0)
            {
                result.Message = "Permission Denied";
                return result;
            }
            try
            {
                // Follows the same check-then-query pattern as GetSchema, returning the data
                // source information for the named profile.
                result = new Result() { ConnectionType = conProfile.ConnectionType, Result = JsonConvert.SerializeObject(queryService.GetDataSourceInformation(parameter.ConnectionName), Formatting.Indented) };
                result.Message = "Success";
                return result;
            }
            catch (Exception e)
            {
                var message = e.Message;
                result.Message = "Error: " + message;
                return result;
            }
        }

        [Route("GetWRInformation")]
        public TableResult GetWRInformation(Parameter parameter)
        {
            var userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            logger.LogApplication("Developer API Controller | Retrieving DataSource Information", userId: userId);
            Result result = new Result();
            var conProfile = connectionProfileService.GetConnectionProfile(parameter.ConnectionName);
            List<ConnectionProfileRole> connectionsRoles = dbContext.ConnectionProfilesRoles.Where(c => c.UserId == userId && c.ConnectionProfileId == conProfile.ConnectionProfileId)?.ToList();
            if (connectionsRoles.Count == 0)
            {
                result.Message = "Permission Denied";
                return result;
            }
            try
            {
                DataTable dataTable = new DataTable("WRInfo");
                dataTable.Columns.Add(new DataColumn("WRVersion"));
                dataTable.Rows.Add(Assembly.GetExecutingAssembly().GetName().Version.ToString());
                result = new Result() { ConnectionType = conProfile.ConnectionType, Result = JsonConvert.SerializeObject(dataTable, Formatting.Indented) };
                result.Message = "Success";
                return result;
            }
            catch (Exception e)
            {
                var message = e.Message;
                result.Message = "Error: " + message;
                return result;
            }
        }

        [Route("GetSelectPlatformType")]
        public string GetSelectPlatformType(Parameter parameter)
        {
            // No role check is made here. A null SelectProduct is not equal to "", so it is
            // returned as null; only an empty value reaches the else branch.
            var conProfile = connectionProfileService.GetConnectionProfile(parameter.ConnectionName);
            if (conProfile.SelectProduct != "")
            {
                return conProfile.SelectProduct;
            }
            else
            {
                return "";
            }
        }

        [Route("OpenReport")]
        public Result OpenReport(PublishParameter view)
        {
            var userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            logger.LogApplication("API Controller | Open Report", userId: userId);
            Result result = new Result();
            // The report is matched on Name, and the first match is used. The stored Definition
            // bytes are turned into text by ReportDefinitionText.Decode.
            var report = dbContext.Reports.AsQueryable<Report>().Where(a => a.Name == view.viewName).FirstOrDefault<Report>();
            if (report == null)
            {
                result.Message = "Could not Locate view.";
            }
            else
            {
                byte[] definitionBytes = report.Definition;
                string viewInfo = ReportDefinitionText.Decode(definitionBytes);
                result.Result = viewInfo;
                result.Message = "Success";
            }

            return result;
        }

        [Route("OpenCompletedReport")]
        public OpenCompletedResult OpenCompletedReport(OpenCompletedParameter parameter)
        {

            var userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            logger.LogApplication("API Controller | Open Completed Report: " + parameter.viewID, userId: userId);
            OpenCompletedResult result = new OpenCompletedResult();
            // viewID is matched against the report Name, while completedID identifies the storage
            // row.
            var report = dbContext.Reports.AsQueryable<Report>().Where(a => a.Name == parameter.viewID).FirstOrDefault<Report>();
            if (report == null)
            {
                result.Message = "Could not Locate view.";
            }
            else if (!GetOpenCompletedDataStorages(userId).Any(a => string.Equals(a.Id, parameter.completedID, StringComparison.OrdinalIgnoreCase)))
            {
                result.Message = "Permission Denied";
            }
            else
            {
                byte[] definitionBytes = report.Definition;
                string viewInfo = ReportDefinitionText.Decode(definitionBytes);
                result.View = viewInfo;
                // get the field value for the completed ID
                DataSet ds = dataStoragesService.GetStorageDataTable(parameter.completedID);
                // get the parameters
                var parameters = dataStoragesService.GetParametersValues(parameter.completedID, "0");

                // The same DataSet is returned twice: once as JSON, and once as XML with its
                // schema embedded.
                result.Output = JsonConvert.SerializeObject(ds, Formatting.Indented);
                result.OutputXml = SerializeDataSetXml(ds);
                result.Parameters = JsonConvert.SerializeObject(parameters, Formatting.Indented);
                result.Message = "Success";
            }

            return result;
        }

        private static string SerializeDataSetXml(DataSet? dataSet)
        {
            // A null DataSet gives an empty string rather than throwing.
            if (dataSet == null)
            {
                return string.Empty;
            }

            using var writer = new StringWriter();
            // WriteSchema puts the table and column definitions in front of the data, so a reader
            // can rebuild typed columns from this text alone.
            dataSet.WriteXml(writer, XmlWriteMode.WriteSchema);
            return writer.ToString();
        }

        [Route("PublishReport")]
        public string PublishReport(PublishParameter view)
        {
            try
            {
                var userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
                logger.LogApplication("API Controller | Publishing Report:" + view.viewName, userId: userId);
                // Publishing upserts by Name: a new row is created when the name is unknown, and
                // the matching row is updated otherwise.
                var report = dbContext.Reports.AsQueryable<Report>().Where(a => a.Name == view.viewName).FirstOrDefault<Report>();
                if (report == null)
                {
                    //need to generate a new guid for do while loop, ensure not already in use
                    string newGuid;
                    // A GUID is drawn until no existing report uses it as ViewId, at the cost of
                    // one existence query per attempt.
                    do
                    {
                        newGuid = Guid.NewGuid().ToString();
                    } while (dbContext.Reports.Any(r => r.ViewId == newGuid));

                    // create new report and save
                    dbContext.Reports.Add(new Report()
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
                    // On update the definition is always overwritten. Category and description
                    // change only when they are not null, so an empty string is stored as-is,
                    // whereas a new row stores empty values as null.
                    report.Definition = Encoding.UTF8.GetBytes(view.viewInfo);
                    if (view.category != null) { report.Category = view.category; }
                    if (view.description != null) { report.Description = view.description; }
                    dbContext.Reports.Update(report);
                }
                // The report is saved before the assignment step. If a later step fails or returns
                // a message, the saved definition stays in place.
                dbContext.SaveChanges();
                // unpack roles, connections, and report types
                if (view.roles != null & view.conProfiles != null & view.reportTypes != null)
                {
                    // Blank items are dropped, e.g. "Sales,,HR" gives ["Sales","HR"]; each name is
                    // trimmed when it is matched below.
                    string[] connections = view.conProfiles.Split(",", StringSplitOptions.RemoveEmptyEntries);

                    string[] roles = view.roles.Split(",", StringSplitOptions.RemoveEmptyEntries);
                    string finalConnection = "";
                    string finalRole = "";
                    //Transform connection array to connectionProfile ID
                    foreach (var connection in connections)
                    {
                        // Each profile name must match exactly. An unknown name leaves userProfile
                        // null, the exception reaches the catch, and the reply is "Error". Ids are
                        // joined with a trailing comma and split again, e.g. "3,7," gives
                        // ["3","7"].
                        var userProfile = dbContext.ConnectionProfiles.AsQueryable<ConnectionProfile>().Where(a => a.ProfileName == connection.Trim()).FirstOrDefault<ConnectionProfile>();
                        finalConnection += userProfile.ConnectionProfileId.ToString() + ",";
                    }
                    //Transform role array to roleID
                    foreach (var role in roles)
                    {
                        // Role names are resolved to IdentityRole ids in the same way, by exact
                        // Name match after trimming.
                        var userProfile = dbContext.Roles.AsQueryable<IdentityRole>().Where(a => a.Name == role.Trim()).FirstOrDefault<IdentityRole>();
                        finalRole += userProfile.Id + ",";
                    }
                    // add report assignment                    
                    ReportItem item = new ReportItem
                    {
                        Name = view.viewName,
                        Connections = finalConnection.Split(",", StringSplitOptions.RemoveEmptyEntries),
                        Roles = finalRole.Split(",", StringSplitOptions.RemoveEmptyEntries),
                        Types = view.reportTypes.Split(",", StringSplitOptions.RemoveEmptyEntries),
                        Expiration = view.numberOfExpDays,
                        Category = view.category,
                        Description = view.description
                    };
                    // The async assignment is blocked on, and a failed result's Message is
                    // returned to the caller unchanged.
                    var r = availableReports.AddReportAssignment(item).GetAwaiter().GetResult();
                    if (!r.Succeeded)
                    {
                        return r.Message;
                    }
                    logger.LogApplication($"VDMController | Added New Report Assignment: {item.Name}", userId: userId);
                    return "Success";
                }

                return "Success";
            }
            catch (Exception e)
            {
                // Any exception is logged with its message, while the client receives only
                // "Error".
                logger.LogApplication(e.Message, userId: User?.FindFirstValue(ClaimTypes.NameIdentifier));
                
                return "Error";
            }
        }

        [Route("UpdateReport")]
        public ViewInfo UpdateReport()
        {
            return new ViewInfo();
        }

    }
}
