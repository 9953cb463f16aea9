/*
 * Exposes a web API under extapi/ that only passes requests through two service filters and the
 * Publisher role check. Its actions list the caller's connection profiles, defined fields, reports
 * and stored completed outputs, and they run queries and schema lookups through the query service.
 * They also open and publish report definitions. Query, schema and information calls first need a
 * ConnectionProfilesRoles row that links the caller's NameIdentifier claim to the named profile.
 * Most actions return a TableResult whose Message holds a status and whose Result holds a
 * DataTable serialized to indented JSON with Newtonsoft. Async services are blocked on with
 * GetAwaiter().GetResult(), so each action runs synchronously on its request thread.
 */
using NorvaVel.Reports.Core.Models.DataService;
using NorvaVel.Reports.Core.Models.DefineFields;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Database.Entities;
using NorvaVel.Reports.Services;
using NorvaVel.Reports.Web.Controllers.Base;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Web.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using System.Data;
using System.Security.Claims;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.EntityFrameworkCore;

namespace NorvaVel.Reports.API.Controllers
{
    //Only Publisher Can Access Web Api
    [ServiceFilter(typeof(AllowedHostsActionFilter))]
    [ServiceFilter(typeof(ReportDesignerApiKeyTypeFilter))]
    [Authorize(Roles = "Publisher")]
    [ApiController]
    [Route("extapi/[controller]")]
    public class VDMAPIWebReportsController : ControllerBase
    {
        private readonly WebReportsDatabaseContext dbContext;
        private readonly ILogger<VDMAPIWebReportsController> logger;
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
        private readonly IBackgroundTaskQueue backgroundTaskQueue;
        private readonly IWindowsAuthenticationService windowsAuthenticationService;
        private readonly IMemoryCache cache;
        private readonly IAPIKeysService aPIKeysService;
        


        /// <summary>
        /// Every dependency is supplied by dependency injection. The background queue is the
        /// exception: it is fetched by name from the task queue factory instead of being injected
        /// directly.
        /// </summary>
        public VDMAPIWebReportsController
            (IManagementService managementService,
            WebReportsDatabaseContext dbContext,
            IAvailableReports availableReports,
            ILogger<VDMAPIWebReportsController> logger,
            IQueryService queryService,
            IConfiguration config,
            IEncryptionService encryptionService,
            IRegistrationTenantsService registrationTenantsService,
            ITaskQueueFactory taskQueueFactory,
            IWindowsAuthenticationService windowsAuthenticationService,
            IDataStoragesService dataStoragesService,
            IConnectionProfileService connectionProfileService,
            UserManager<IdentityUser> userManager,
            RoleManager<IdentityRole> roleManager,
            IView viewService,
            IDefinedFieldService definedFieldService,
            ISeedData seedData,
             IAPIKeysService aPIKeysService,
             IMemoryCache cache)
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
            // The name must match the one the factory uses for its queue, because this controller
            // holds whatever queue the factory returns for that name.
            this.backgroundTaskQueue = taskQueueFactory.GetTaskQueue("BackgroundTaskQueue");
            this.windowsAuthenticationService = windowsAuthenticationService;
            this.cache = cache;
            this.aPIKeysService = aPIKeysService;
        }

        #region Connections/Reports/Query

        /// <summary>
        /// The actions carry only [Route] and no HTTP verb attribute, so each one answers any
        /// method at its path. This one returns a fixed string, so a client reaching it has already
        /// passed both filters and the Publisher role check.
        /// </summary>
        [Route("TestConnection")]
        public string TestConnection()
        {
            return "Success";
        }

        /// <summary>
        /// Returns the profile name for each ConnectionProfilesRoles row that belongs to the
        /// caller. The list follows the order of those rows and keeps duplicates. A row whose
        /// profile no longer exists is skipped.
        /// </summary>
        [Route("Connections")]
        public List<string> Connections()
        {
            // User is read with a null-conditional, so userId can be null. The query below then
            // matches rows whose UserId equals null.
            var userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            try
            {
                LoggingExtension.LogApplication(logger, "Developer API Controller | Retrieving connections", "Background", null, userId, 0, null, 224, null);
                var connectionsRoles = dbContext.ConnectionProfilesRoles.Where(c => c.UserId == userId).ToList();
                // Every profile is loaded once into memory, so the loop below matches against a
                // list and makes no database query per role row.
                var connectionProfiles = dbContext.ConnectionProfiles.ToList();
                List<string> stringList = [];
                // For example, role rows pointing at profiles 3, 3 and 7, where only profile 3
                // ("Sales") exists, give ["Sales", "Sales"].
                for (int i = 0; i <= connectionsRoles.Count - 1; i++)
                {
                    ConnectionProfile? cp = connectionProfiles.Where(c => c.ConnectionProfileId == connectionsRoles[i].ConnectionProfileId).FirstOrDefault();
                    if (cp != null)
                    {
                        stringList.Add(cp.ProfileName);
                    }
                }

                return stringList;
            }
            catch (Exception ex)
            {
                // After logging, the catch returns an empty list, so the client sees the same
                // result as a caller with no assignments.
                LoggingExtension.LogApplication(logger, "ErrorVDMAPIWebReportsController | Error retrieving connections: " + ex.Message, "Background", null, userId, 0, null, 225, null);
                return new List<string>();
            }

        }

        /// <summary>
        /// Projects every defined field returned by GetAll() to its QueryIdentifier. This list does
        /// not depend on the caller. Any exception is logged and turned into an empty list.
        /// </summary>
        [Route("UDFS")]
        public List<string> UDFS()
        {
            var userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            try
            {
                LoggingExtension.LogApplication(logger, "Developer API Controller | Retrieving defined fields", "Background", null, userId, 0, null, 226, null);
                var df = definedFieldService.GetAll();
                List<string> list = [];
                foreach (var d in df)
                {
                    list.Add(d.QueryIdentifier);
                }

                return list;
            }
            catch (Exception ex)
            {
                LoggingExtension.LogApplication(logger, "ErrorVDMAPIWebReportsController | Error retrieving defined fields: " + ex.Message, "Background", null, userId, 0, null, 227, null);
                return new List<string>();
            }
        }

        /// <summary>
        /// Returns the caller's own values for defined fields. The user is resolved from the
        /// NameIdentifier claim, and the fields are fetched with GetAll(user.Id). This action has
        /// no try/catch, so exceptions go to the framework instead of becoming an empty list.
        /// </summary>
        [Route("UserUDF")]
        public List<VDMDefinedField> UserUDF([FromBody] LoginViewModel model)
        {
            var userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            var user = userManager.FindByIdAsync(userId!).GetAwaiter().GetResult();
            LoggingExtension.LogApplication(logger, "Developer API Controller | Retrieving user defined fields for user.", "Background", null, user.Id, 0, null, 228, null);
            IEnumerable<DefinedField> df = definedFieldService.GetAll(user.Id);
            List<VDMDefinedField> list = [];
            foreach (var d in df)
            {
                // A field with no UserDefinedFields entry is left out entirely rather than
                // returned with a null Value.
                if (d.UserDefinedFields.Count > 0)
                {
                    VDMDefinedField v = new()
                    {
                        QueryValue = d.QueryIdentifier,
                        Value = d.UserDefinedFields.FirstOrDefault()?.Value
                    };
                    list.Add(v);
                }
            }
            return list;
        }

        /// <summary>
        /// Lists every row of the Reports table, whatever the caller's assignments. It builds a
        /// three-column DataTable of Name, Category and Description. Newtonsoft writes a DataTable
        /// as a JSON array of row objects keyed by column name.
        /// </summary>
        [Route("Reports")]
        public TableResult Reports()
        {
            var userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            var user = userManager.FindByIdAsync(userId!).GetAwaiter().GetResult();
            var result = new TableResult();
            var reports = dbContext.Reports.ToList();
            DataTable report = new("Reports");
            report.Columns.Add("Name");
            report.Columns.Add("Category");
            report.Columns.Add("Description");

            for (int i = 0; i <= reports.Count - 1; i++)
            {
                DataRow dr = report.NewRow();
                // The indexes 0 to 2 follow the order of the Columns.Add calls above. Reordering
                // those calls would put the values under the wrong names.
                dr[0] = reports[i].Name;
                dr[1] = reports[i].Category;
                dr[2] = reports[i].Description;
                report.Rows.Add(dr);

            }
            result.Message = "Success";
            result.Result = Newtonsoft.Json.JsonConvert.SerializeObject(report, Newtonsoft.Json.Formatting.Indented);
            LoggingExtension.LogApplication(logger, "Developer API Controller | Retrieving reports", "Background", null, user.Id, 0, null, 229, null);
            return result;
        }

        /// <summary>
        /// Lists the stored outputs the caller may open. It uses the same filter that
        /// OpenCompletedReport uses as its access check, so any ID listed here passes that check.
        /// </summary>
        [Route("CompletedReports")]
        public TableResult CompletedReports([FromBody] LoginViewModel model)
        {
            var userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            var user = userManager.FindByIdAsync(userId!).GetAwaiter().GetResult();

            var result = new TableResult();
            LoggingExtension.LogApplication(logger, "Developer API Controller | Retrieving completed reports", "Background", null, user.Id, 0, null, 230, null);

            // The list is materialized once because it is enumerated twice, first for the
            // user-name lookup and then for the rows.
            var ds = GetOpenCompletedDataStorages(user.Id).ToList();
            // Missing user names are resolved in one batch here, so the loop below needs no
            // identity lookup per row.
            var userNames = GetCompletedReportUserNames(ds);
            var report = new DataTable("Reports");
            report.Columns.Add("Completed");
            report.Columns.Add("Name");
            report.Columns.Add("Username");
            report.Columns.Add("ID");
            report.Columns.Add("ConProfile");
            report.Columns.Add("Role");
            

            foreach (var d in ds)
            {
                // Only entries without an ExportFileType become rows. Entries with an export type
                // set are skipped.
                if (d.ExportFileType == null)
                {
                    DataRow dr = report.NewRow();
                    dr[0] = d.CreationDate;
                    dr[1] = d.ReportName;
                    dr[2] = GetCompletedReportUserName(d, userNames);
                    dr[3] = d.Id;
                    dr[4] = d.ConnectionProfileName;
                    dr[5] = d.RoleName;
                    
                    report.Rows.Add(dr);
                }
                
            }
            result.Message = "Success";
            result.Result = Newtonsoft.Json.JsonConvert.SerializeObject(report, Newtonsoft.Json.Formatting.Indented);
            return result;
        }

        /// <summary>
        /// Admins get storages across the whole DateTime range from every user. Everyone else gets
        /// only the storages for their own user ID. Entries whose ReportType is "InMemory" are
        /// removed in both cases.
        /// </summary>
        private IEnumerable<NorvaVel.Reports.Core.Models.DataStorageViewModel> GetOpenCompletedDataStorages(string userId)
        {
            // When there is no principal, the ?? fallback makes the caller a non-admin.
            var isAdmin = User?.IsInRole("Admin") ?? false;
            var dataStorages = isAdmin
                ? dataStoragesService.GetDataStorages(DateTime.MinValue, DateTime.MaxValue)
                : dataStoragesService.GetDataStoragesAsync(userId).GetAwaiter().GetResult();

            return dataStorages.Where(a => a.ReportType != "InMemory");
        }

        /// <summary>
        /// Collects the distinct UserIds of entries that have a UserId but no stored UserName, then
        /// maps them to names in one query. For example, entries (u1, none), (u1, none) and (u2,
        /// "bob") give the ID list [u1].
        /// </summary>
        private Dictionary<string, string> GetCompletedReportUserNames(IEnumerable<NorvaVel.Reports.Core.Models.DataStorageViewModel> completedReports)
        {
            var userIds = completedReports
                .Where(a => !string.IsNullOrEmpty(a.UserId) && string.IsNullOrEmpty(a.UserName))
                .Select(a => a.UserId)
                .Distinct()
                .ToList();

            // When no entry lacks a name, the identity store is not queried at all.
            if (userIds.Count == 0)
            {
                return new Dictionary<string, string>();
            }

            return userManager.Users
                .WhereEqualsAny(userIds, a => a.Id)
                .ToDictionary(a => a.Id, a => a.UserName);
        }

        /// <summary>
        /// The name stored on the entry takes priority. Otherwise the batch dictionary is
        /// consulted. A missing UserId, an unknown ID or a null identity user name each give "".
        /// </summary>
        private static string GetCompletedReportUserName(
            NorvaVel.Reports.Core.Models.DataStorageViewModel report,
            Dictionary<string, string> userNames)
        {
            if (!string.IsNullOrEmpty(report.UserName))
            {
                return report.UserName;
            }

            return !string.IsNullOrEmpty(report.UserId) && userNames.TryGetValue(report.UserId, out var userName)
                ? userName ?? ""
                : "";
        }

        /// <summary>
        /// Parameter has no binding attribute, but [ApiController] treats a complex parameter as
        /// coming from the body. The profile is looked up by name before the role check, and no
        /// query runs unless the caller has a role row for that profile.
        /// </summary>
        [Route("SendQuery")]
        public TableResult SendQuery(Parameter parameter)
        {
            var result = new TableResult();
            var userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            var connectionProfile = connectionProfileService.GetConnectionProfile(parameter.ConnectionName);
            var connectionProfileRoles = dbContext.ConnectionProfilesRoles.Where(c => c.UserId == userId && c.ConnectionProfileId == connectionProfile.ConnectionProfileId).ToList();
            if (connectionProfileRoles.Count == 0)
            {
                result.Message = "Permission Denied";
                return result;
            }
            LoggingExtension.LogApplication(logger, "Developer API Controller | Prepping Query", "Background", null, userId, 0, null, 231, null);

            try
            {

                // The result passed to the query service already carries the profile's
                // ConnectionType. The service's returned object then replaces it.
                result = new TableResult
                {
                    ConnectionType = connectionProfile.ConnectionType
                };
                result = queryService.SendQuery(result, parameter.ConnectionName, parameter.Query, false, userId);
                // The schema is kept only when the header is exactly "1". A missing header reads
                // as "", so for example "1" keeps the schema while "true" or no header removes it.
                if (Request.Headers["X-WebReports-Result-Schema"].ToString() != "1")
                {
                    result.Schema = null;
                }
                return result;

            }
            catch (Exception ex)
            {
                // Only the exception message reaches the client. The TableResult still holds
                // whatever was set before the throw, such as ConnectionType.
                string exceptionMessage = ex.Message;
                result.Message = "Error: " + exceptionMessage;
                return result;
            }
        }

        /// <summary>
        /// Passes the same role check as SendQuery, except that here the call is logged before the
        /// check. TableType chooses the service method.
        /// </summary>
        [Route("GetSchema")]
        public TableResult GetSchema(Parameter parameter)
        {
            var userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            LoggingExtension.LogApplication(logger, "Developer API Controller | GetSchema", "Background", null, userId, 0, null, 232, null);
            var result = new TableResult();
            var connectionProfile = connectionProfileService.GetConnectionProfile(parameter.ConnectionName);
            var connectionProfileRoles = dbContext.ConnectionProfilesRoles.Where(c => c.UserId == userId && c.ConnectionProfileId == connectionProfile.ConnectionProfileId).ToList();
            if (connectionProfileRoles.Count == 0)
            {
                result.Message = "Permission Denied";
                return result;
            }
            // The comparison is case-sensitive, so "columns" takes the else branch. Only the
            // "Columns" path passes TableSchema and TableName; the other path ignores them.
            if (parameter.TableType == "Columns")
            {
                try
                {
                    result = new TableResult
                    {
                        ConnectionType = connectionProfile.ConnectionType,
                        Result = Newtonsoft.Json.JsonConvert.SerializeObject(queryService.GetSchemaColumns(parameter.ConnectionName, parameter.TableType, parameter.TableSchema, parameter.TableName), Newtonsoft.Json.Formatting.Indented)
                    };
                    result.Message = "Success";
                    return result;

                }
                catch (Exception ex)
                {
                    string exceptionMessage = ex.Message;
                    result.Message = "Error: " + exceptionMessage;
                    return result;
                }
            }
            else
            {
                try
                {
                    result = new TableResult
                    {
                        ConnectionType = connectionProfile.ConnectionType,
                        Result = Newtonsoft.Json.JsonConvert.SerializeObject(queryService.GetSchema(parameter.ConnectionName, parameter.TableType), Newtonsoft.Json.Formatting.Indented)
                    };
                    result.Message = "Success";
                    return result;

                }
                catch (Exception ex)
                {
                    string exceptionMessage = ex.Message;
                    result.Message = "Error: " + exceptionMessage;
                    return result;
                }
            }

        }

        /// <summary>
        /// After the role check, asks the query service for a DataTable describing the data source
        /// and adds this application's version as an extra column.
        /// </summary>
        [Route("GetDataSourceInformation")]
        public TableResult GetDataSourceInformation(Parameter parameter)
        {
            var userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            LoggingExtension.LogApplication(logger, "Developer API Controller | Retrieving DataSource Information", "Background", null, userId, 0, null, 233, null);
            var result = new TableResult();


            var connectionProfile = connectionProfileService.GetConnectionProfile(parameter.ConnectionName);

            var connectionProfileRoles = dbContext.ConnectionProfilesRoles.Where(c => c.UserId == userId && c.ConnectionProfileId == connectionProfile.ConnectionProfileId).ToList();
            if (connectionProfileRoles.Count == 0)
            {
                result.Message = "Permission Denied";
                return result;
            }

            try
            {
                DataTable data = queryService.GetDataSourceInformation(parameter.ConnectionName);
                // A column added with a DefaultValue fills rows that already exist, so each
                // returned row carries the version. GetExecutingAssembly is the assembly holding
                // this controller.
                data.Columns.Add(new DataColumn("WRVersion") { DefaultValue = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() ?? "" });
                result = new TableResult
                {
                    ConnectionType = connectionProfile.ConnectionType,
                    Result = Newtonsoft.Json.JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented)
                };
                result.Message = "Success";

                return result;

            }
            catch (Exception ex)
            {
                string exceptionMessage = ex.Message;
                result.Message = "Error: " + exceptionMessage;
                return result;
            }
        }

        /// <summary>
        /// Uses the same profile and role check as the data-source call. The only data it returns
        /// is a one-row, one-column table holding this assembly's version, and it sends nothing to
        /// the data source.
        /// </summary>
        [Route("GetWRInformation")]
        public TableResult GetWRInformation(Parameter parameter)
        {
            var userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            LoggingExtension.LogApplication(logger, "Developer API Controller | Retrieving DataSource Information", "Background", null, userId, 0, null, 245, null);
            var result = new TableResult();


            var connectionProfile = connectionProfileService.GetConnectionProfile(parameter.ConnectionName);

            var connectionProfileRoles = dbContext.ConnectionProfilesRoles.Where(c => c.UserId == userId && c.ConnectionProfileId == connectionProfile.ConnectionProfileId).ToList();
            if (connectionProfileRoles.Count == 0)
            {
                result.Message = "Permission Denied";
                return result;
            }

            try
            {
                DataTable data = new("WRInfo");
                data.Columns.Add(new DataColumn("WRVersion"));
                data.Rows.Add(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() ?? "");
                result = new TableResult
                {
                    ConnectionType = connectionProfile.ConnectionType,
                    Result = Newtonsoft.Json.JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented)
                };
                result.Message = "Success";

                return result;

            }
            catch (Exception ex)
            {
                string exceptionMessage = ex.Message;
                result.Message = "Error: " + exceptionMessage;
                return result;
            }
        }

        /// <summary>
        /// Returns the profile's SelectProduct when it differs from "". A null SelectProduct passes
        /// that test and is returned as null.
        /// </summary>
        [Route("GetSelectPlatformType")]
        public string GetSelectPlatformType(Parameter parameter)
        {
            var connectionProfile = connectionProfileService.GetConnectionProfile(parameter.ConnectionName);
            if (connectionProfile.SelectProduct != "")
            {
                return connectionProfile.SelectProduct;
            }
            return "";
        }
        #endregion

        #region Views/Publishing

        /// <summary>
        /// Finds the first report whose Name matches viewName exactly and returns its stored
        /// definition bytes decoded to text by ReportDefinitionText.Decode. If no report is found,
        /// Result is left unset and only the message is filled.
        /// </summary>
        [Route("OpenReport")]
        public TableResult OpenReport(PublishParameter view)
        {
            var userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            LoggingExtension.LogApplication(logger, "Developer API Controller | Open Report", "Background", null, userId, 0, null, 234, null);
            var result = new TableResult();

            var report = dbContext.Reports.AsQueryable().Where(a => a.Name == view.viewName).FirstOrDefault();
            if (report == null)
            {
                result.Message = "Could not Locate view.";
            }
            else
            {
                var definition = report.Definition;
                var definitionText = ReportDefinitionText.Decode(definition);
                result.Result = definitionText;
                result.Message = "Success";
            }
            return result;
        }

        /// <summary>
        /// viewID is matched against the report Name, not its ViewId. The completed output is
        /// returned only if completedID is among the storages that GetOpenCompletedDataStorages
        /// exposes to this caller.
        /// </summary>
        [Route("OpenCompletedReport")]
        public OpenCompletedResult OpenCompletedReport(OpenCompletedParameter parameter)
        {
            var userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            LoggingExtension.LogApplication(logger, "Developer API Controller | Open Completed Report: " + parameter.viewID, "Background", null, userId, 0, null, 235, null);
            var result = new OpenCompletedResult();

            var report = dbContext.Reports.AsQueryable().Where(a => a.Name == parameter.viewID).FirstOrDefault();
            // Both sides are converted with Convert.ToString and compared with OrdinalIgnoreCase,
            // so the match works on text whatever the underlying ID type. For example, "AB12" and
            // "ab12" match.
            var completedId = Convert.ToString(parameter.completedID);
            if (report == null)
            {
                result.Message = "Could not Locate view.";
            }
            else if (!GetOpenCompletedDataStorages(userId!).Any(d => string.Equals(Convert.ToString(d.Id), completedId, StringComparison.OrdinalIgnoreCase)))
            {
                result.Message = "Could not Locate completed report.";
            }
            else
            {
                var definition = report.Definition;
                var definitionText = ReportDefinitionText.Decode(definition);
                result.View = definitionText;
                // Storage data and parameter values are read only after the visibility check has
                // passed.
                var output = dataStoragesService.GetStorageDataTable(parameter.completedID);
                var parameters = dataStoragesService.GetParametersValues(parameter.completedID, "0");
                result.Output = Newtonsoft.Json.JsonConvert.SerializeObject(output, Newtonsoft.Json.Formatting.Indented);
                // The output is sent twice, once as JSON and once as XML with an inline schema, so
                // a client can use either form.
                result.OutputXml = SerializeDataSetXml(output);
                result.Parameters = Newtonsoft.Json.JsonConvert.SerializeObject(parameters, Newtonsoft.Json.Formatting.Indented);
                result.Message = "Success";
            }
            return result;
        }

        /// <summary>
        /// Returns "" for a null DataSet. Otherwise it writes XML with XmlWriteMode.WriteSchema, so
        /// the inline XSD comes before the data and a reader can rebuild the column types.
        /// </summary>
        private static string SerializeDataSetXml(DataSet dataSet)
        {
            if (dataSet == null)
            {
                return string.Empty;
            }

            using var stringWriter = new StringWriter();
            dataSet.WriteXml(stringWriter, XmlWriteMode.WriteSchema);
            return stringWriter.ToString();
        }

        /// <summary>
        /// Inserts or updates the report with the given name, saves it, and then, if all three
        /// assignment lists are present, assigns it to profiles, roles and output types. The return
        /// value is a status string rather than a TableResult.
        /// </summary>
        [Route("PublishReport")]
        public string PublishReport(NorvaVel.Reports.Core.Models.DataService.PublishParameter view)
        {
            var returnString = "";
            try
            {
                var userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
                LoggingExtension.LogApplication(logger, "Developer API Controller | Publishing Report:" + view.viewName, "Background", null, userId, 0, null, 236, null);
                var report = dbContext.Reports.AsQueryable().Where(a => a.Name == view.viewName).FirstOrDefault();
                if (report == null)
                {
                    // Guid strings are generated until one is not already used as a ViewId in
                    // Reports, which keeps ViewId unique before the insert.
                    string newGuid;
                    do
                    {
                        newGuid = Guid.NewGuid().ToString();
                    } while (dbContext.Reports.Any(r => r.ViewId == newGuid));
                    // On insert, an empty viewInfo, category or description is stored as null.
                    NorvaVel.Reports.Database.Entities.Report reportView = new()
                    {
                        ViewId = newGuid,
                        Name = view.viewName,
                        Definition = String.IsNullOrEmpty(view.viewInfo) ? null : System.Text.Encoding.UTF8.GetBytes(view.viewInfo),
                        Category = String.IsNullOrEmpty(view.category) ? null : view.category,
                        Description = String.IsNullOrEmpty(view.description) ? null : view.description
                    };
                    dbContext.Reports.Add(reportView);
                }
                else
                {
                    // On update, viewInfo is written without an empty check, so "" becomes an
                    // empty byte array. Category and description change only when they are not
                    // null, so an empty string does overwrite them here, unlike on the insert
                    // path.
                    report.Definition = System.Text.Encoding.UTF8.GetBytes(view.viewInfo!);
                    if (view.category != null)
                    {
                        report.Category = view.category;
                    }
                    if(view.description != null)
                    {
                        report.Description = view.description;
                    }
                    dbContext.Reports.Update(report);
                }
                // The report is saved before any assignment work, so it stays published even if a
                // later step returns an error string.
                dbContext.SaveChanges();

                // If any of the three lists is null, no assignment is attempted and the method
                // reports "Success" for the saved report alone.
                if (view.roles != null & view.conProfiles != null & view.reportTypes != null)
                {
                    var conProfiles = view.conProfiles.Split(",", StringSplitOptions.RemoveEmptyEntries);
                    var roles = view.roles.Split(",", StringSplitOptions.RemoveEmptyEntries);
                    var repTypesGlobal = view.reportTypes.Split(",", StringSplitOptions.RemoveEmptyEntries);
                    // Matched IDs are collected as comma-terminated strings and split again later
                    // with RemoveEmptyEntries, which drops the trailing empty piece. For example,
                    // "Sales, HR,Missing" with Sales=4 and HR=9 gives "4,9," and then ["4","9"].
                    var conProfileIds = "";
                    var roleIds = "";
                    var repTypes = "";
                    foreach (var con in conProfiles)
                    {
                        // Each entry is trimmed and compared to ProfileName. Names that match
                        // nothing are dropped without any message.
                        var conProfile = dbContext.ConnectionProfiles.AsQueryable().Where(a => a.ProfileName == con.Trim()).FirstOrDefault();
                        if (conProfile != null)
                        {
                            conProfileIds += conProfile.ConnectionProfileId + ",";
                        }
                    }
                    // The checks run in order: connections, then roles, then types. The first step
                    // with no valid entries sets its message, and the later steps are not
                    // evaluated.
                    if (conProfileIds == "")
                    {
                        returnString = "No Valid Connections";
                    }
                    else
                    {
                        foreach (var r in roles)
                        {
                            // Role names are matched against the role Name after trimming. Unknown
                            // names are dropped, just as unknown profiles are above.
                            var role = dbContext.Roles.AsQueryable().Where(a => a.Name == r.Trim()).FirstOrDefault();
                            if (role != null)
                            {
                                roleIds += role.Id + ",";
                            }
                        }
                        if (roleIds == "")
                        {
                            returnString = "No Valid Roles";
                        }
                        else
                        {
                            foreach (var t in repTypesGlobal)
                            {
                                // Only these four labels are accepted, compared exactly after
                                // trimming. "detail grid" is therefore rejected.
                                if (t.Trim() == "Finished Report" || t.Trim() == "Detail Grid" || t.Trim() == "Summary Grid" || t.Trim() == "Visualize")
                                {
                                    repTypes += t.Trim() + ",";
                                }
                            }
                            if (repTypes == "")
                            {
                                returnString = "No Valid Types";
                            }
                            else
                            {
                                var reportInfo = new NorvaVel.Reports.Core.Models.ReportItem()
                                {
                                    Name = view.viewName,
                                    Connections = conProfileIds.Split(",", StringSplitOptions.RemoveEmptyEntries),
                                    Roles = roleIds.Split(",", StringSplitOptions.RemoveEmptyEntries),
                                    Types = repTypes.Split(",", StringSplitOptions.RemoveEmptyEntries),
                                    Expiration = view.numberOfExpDays,
                                    Category = view.category,
                                    Description = view.description
                                };
                                // The assignment call is awaited synchronously. Its Succeeded flag
                                // and Message decide both the log entry and the returned text.
                                var addReportAssignment = availableReports.AddReportAssignment(reportInfo).GetAwaiter().GetResult();
                                if (addReportAssignment.Succeeded)
                                {
                                    LoggingExtension.LogApplication(logger, "VDMAPIWebReportsController | Added New Report Assignment: " + reportInfo.Name, "Background", null, userId, 0, null, 237, null);
                                    returnString = "Success";
                                }
                                else
                                {
                                    LoggingExtension.LogApplication(logger, "VDMAPIWebReportsController | Error adding Report Assignment: " + addReportAssignment.Message, "Background", "Error", userId, 0, null, 263, null);
                                    returnString = "Error adding Report Assignment: " + addReportAssignment.Message;
                                }
                            }
                        }
                    }

                }
                else
                {
                    returnString = "Success";
                }


            }
            catch (Exception)
            {
                // Any exception, including one from SaveChanges, gives the bare string "Error".
                // The exception text is neither logged nor returned here.
                returnString = "Error";
            }
            return returnString;
        }

        [Route("UpdateReport")]
        public NorvaVel.Reports.Core.Models.Views.ViewInfo UpdateReport()
        {
            return new NorvaVel.Reports.Core.Models.Views.ViewInfo();
        }

        #endregion
    }
}
