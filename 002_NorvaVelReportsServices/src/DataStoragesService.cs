/*
 * Saves, reloads and deletes report results kept as DataStorage rows, whose Data holds result
 * bytes and the serialized parameter list, each compressed and encrypted with the row Id as
 * context. Save and Update pack the dataset XML, SaveForDownload and UpdateForDownload pack a
 * DevExpress export of the finished report, and each read method unpacks in the reverse of its
 * writer's order. SaveToMemory reuses a row when a hash of parameters and used user-defined values
 * matches, and keeps the newly run dataset in IMemoryCache under the row's short URL. All results
 * come from GetDataSet; rewrites and most deletes clear the decoded-result cache by storage Id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Serialization;

using AutoMapper;

using NorvaVel.Reports.Core;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Connections;
using NorvaVel.Reports.Core.Models.DefineFields;
using NorvaVel.Reports.Core.Models.Options;
using NorvaVel.Reports.Core.Models.Views;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Database.Entities;

using DevExpress.Spreadsheet;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using MySql.Data.MySqlClient;

using Oracle.ManagedDataAccess.Client;


namespace NorvaVel.Reports.Services
{
    /// <summary>
    /// Keeps no per-call state apart from the memory cache and currentUserId. Each public method
    /// commits its own DbContext changes with SaveChanges, so a failure partway through leaves any
    /// earlier SaveChanges of that method in place.
    /// </summary>
    public class DataStoragesService : IDataStoragesService
    {
        private readonly WebReportsDatabaseContext dbContext;
        private readonly ILogger<DataStoragesService> logger;
        private readonly UserManager<IdentityUser> userManager;
        private readonly RoleManager<IdentityRole> roleManager;
        private readonly IView viewService;
        private readonly IQueryService queryService;
        private readonly IExpressionService expressionService;
        private readonly IMapper mapper;
        private readonly IGroupService groupService;
        private readonly IVoVService voVService;
        private readonly IHttpContextAccessor httpContext;
        private readonly IStreamZipService streamZipService;
        private readonly IConfiguration configuration;
        private readonly IBindFRService bindFRService;
        private readonly IOptionsSnapshot<ReportsConfigurationOptions> options;
        private readonly IMDSService mdsService;
        private readonly IEncryptionService encryptionService;
        private readonly IEncryptionServiceCBC encryptionServiceCBC;
        private readonly IConnectionProfileService connectionProfileService;
        private readonly IShortUrlService shortUrlService;
        private readonly IDefinedFieldService definedFieldService;
        /// <summary>
        /// Holds decoded DataSets and parameter lists, filled through GetOrCreate and
        /// GetOrCreateParameters; Update, UpdateForDownload, DeleteStorage and DeleteExpired clear
        /// entries through RemoveStorage by storage Id.
        /// </summary>
        private readonly CompletedReportDataSetCache completedReportDataSetCache;
        /// <summary>
        /// Optional: the constructor defaults it to null. Every call goes through ?. inside a
        /// try/catch wrapper, so monitoring never changes whether a load or run succeeds.
        /// </summary>
        private readonly IReportExecutionMonitor reportExecutionMonitor;
        /// <summary>
        /// Holds interactive report outputs keyed by short URL. SaveReportExecutionToCache writes
        /// them with a sliding expiration and GetStorageDataTableFromMemory reads them.
        /// </summary>
        private IMemoryCache cache;

        /// <summary>
        /// Null when there is no authenticated request. GetDataSet fills it from its userId
        /// argument the first time it runs with it null, and it then stays set for this instance.
        /// Later calls pass it to the result cache, the logs, view loading and the defined-field
        /// lookup.
        /// </summary>
        private string currentUserId;

        /// <summary>
        /// Receives all collaborators from dependency injection; only reportExecutionMonitor may be
        /// left out.
        /// </summary>
        public DataStoragesService(WebReportsDatabaseContext dbContext,
            UserManager<IdentityUser> userManager,
            RoleManager<IdentityRole> roleManager,
            ILogger<DataStoragesService> logger,
            IView viewService,
            IQueryService queryService,
            IGroupService groupService,
            IMapper mapper,
            IExpressionService expressionService,
            IVoVService voVService,
            IStreamZipService streamZipService,
            IMemoryCache cache,
            IConfiguration configuration,
            IBindFRService bindFRService,
            IHttpContextAccessor httpContext,
            IMDSService mdsService,
            IEncryptionService encryptionService,
            IEncryptionServiceCBC encryptionServiceCBC,
            IConnectionProfileService connectionProfileService,
            IShortUrlService shortUrlService,
            IDefinedFieldService definedFieldService,
            IOptionsSnapshot<ReportsConfigurationOptions> options,
            CompletedReportDataSetCache completedReportDataSetCache,
            IReportExecutionMonitor reportExecutionMonitor = null)
        {
            this.dbContext = dbContext;
            this.logger = logger;
            this.userManager = userManager;
            this.viewService = viewService;
            this.queryService = queryService;
            this.roleManager = roleManager;
            this.expressionService = expressionService;
            this.mapper = mapper;
            this.groupService = groupService;
            this.voVService = voVService;
            this.httpContext = httpContext;
            this.streamZipService = streamZipService;
            this.cache = cache;
            this.configuration = configuration;
            this.bindFRService = bindFRService;
            this.options = options;
            this.mdsService = mdsService;
            this.encryptionService = encryptionService;
            this.encryptionServiceCBC = encryptionServiceCBC;
            this.connectionProfileService = connectionProfileService;
            this.shortUrlService = shortUrlService;
            this.definedFieldService = definedFieldService;
            this.completedReportDataSetCache = completedReportDataSetCache;
            this.reportExecutionMonitor = reportExecutionMonitor;
            // Read once, from the NameIdentifier claim. The null-conditional chain yields null
            // instead of throwing when there is no HttpContext or user.
            this.currentUserId = httpContext?.HttpContext?.User?.FindFirstValue(ClaimTypes.NameIdentifier);
        }

        /// <summary>
        /// Returns true when at least one saved report references any of the given assignments. The
        /// ids are first narrowed to assignments that still exist, and then DataStorages are
        /// searched by ViewRolesId. For ids {4, 9} where only assignment 4 exists and one storage
        /// row has ViewRolesId 4, the result is true; if no storage row matches, it is false. Null
        /// or empty input returns false without a query.
        /// </summary>
        public bool CheckReportsAssignments(int[] reportsAssigmentsIds)
        {
            if (reportsAssigmentsIds == null || reportsAssigmentsIds.Length == 0) return false;

            List<AspNetViewRoles> assignments = dbContext.AspNetViewRoles.AsQueryable().WhereEqualsAny(reportsAssigmentsIds, r => r.Id).ToList();
            if (!assignments.Any()) return false;

            int[] assigmentsIds = assignments.Select(r => r.Id).ToArray();
            List<DataStorage> dataStorages = dbContext.DataStorages.AsQueryable().WhereEqualsAny(assigmentsIds, r => r.ViewRolesId).ToList();
            if (dataStorages.Any()) return true;

            return false;
        }

        /// <summary>
        /// Gets a set of data for the given saved report
        /// </summary>
        /// <param name="storageId">Storage Id of desired Report</param>
        public DataSet GetStorageDataTable(string storageId)
        {
            // Sliding expiration in minutes from options. The parameter cache and the IMemoryCache
            // entries for interactive reports use the same setting.
            var expirationTimeSpan = TimeSpan.FromMinutes(options.Value.VisualizeReportCacheSlidingExpiration);
            // The lambda is the load path handed to the result cache. It reads the row with Report
            // and the assignment's ConnectionProfile so that the monitor metadata can name them.
            return completedReportDataSetCache.GetOrCreate(currentUserId, storageId, expirationTimeSpan, () =>
            {
                // Stays Guid.Empty until monitoring starts, so the catch always has an id to pass
                // to FailCompletedReportLoad.
                Guid executionId = Guid.Empty;
                var ds = new DataSet();

                try
                {
                    var dataStorage = dbContext.DataStorages.Include(r => r.Data).Include(r => r.Report)
                        .Include(r => r.ViewRoles)
                        .ThenInclude(assignment => assignment.ConnectionProfile)
                        .FirstOrDefault(storage => storage.Id == storageId);
                    // A missing row, missing Data or null Output yields an empty DataSet, and no
                    // monitoring is started for it.
                    if (dataStorage?.Data?.Output == null) return ds;

                    // Started only after the row is known to carry output, so only real decodes
                    // are timed.
                    executionId = StartCompletedReportLoad(dataStorage);
                    using var compressedOstream = new MemoryStream(dataStorage.Data.Output);
                    // Unpacks in the reverse of Save and Update, which compress and then encrypt:
                    // first decrypt with the row Id under ReportData, then decompress.
                    using var encryptedOstream = encryptionServiceCBC.Decrypt(compressedOstream, dataStorage.Id,
                        EncryptionPurpose.ReportData);
                    using var ostream = streamZipService.Decompress(encryptedOstream);
                    // Length of the decompressed XML, reported to the monitor as the result size.
                    var resultDataBytes = ostream.Length;
                    // The XML was written with its schema, so ReadXml recreates the tables with
                    // their column types.
                    ds.ReadXml(ostream);
                    CompleteCompletedReportLoad(executionId, resultDataBytes);
                    return ds;
                }
                catch
                {
                    // Records the failure and rethrows, so callers still see the original
                    // exception.
                    FailCompletedReportLoad(executionId);
                    throw;
                }
            });
        }

        /// <summary>
        /// Registers a completed-report load with the monitor. Returns Guid.Empty when there is no
        /// monitor, when Start returns null or when Start throws, so a monitoring fault never stops
        /// the load.
        /// </summary>
        private Guid StartCompletedReportLoad(DataStorage dataStorage)
        {
            try
            {
                return reportExecutionMonitor?.Start(new QueueWorkItemMetadata
                {
                    ReportName = dataStorage?.Report?.Name,
                    ReportDescription = dataStorage?.Report?.Description,
                    ConnectionName = dataStorage?.ViewRoles?.ConnectionProfile?.ProfileName,
                    UserId = currentUserId,
                    UserName = httpContext?.HttpContext?.User?.Identity?.Name,
                    QueueType = "CompletedReport",
                    Action = "Load Report"
                }) ?? Guid.Empty;
            }
            catch
            {
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Reports success with the decompressed byte count; any exception from the monitor is
        /// swallowed.
        /// </summary>
        private void CompleteCompletedReportLoad(Guid executionId, long resultDataBytes)
        {
            try
            {
                reportExecutionMonitor?.Complete(executionId, resultDataBytes);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Marks the load as failed. Monitor errors are swallowed, so the exception
        /// GetStorageDataTable rethrows is the original one.
        /// </summary>
        private void FailCompletedReportLoad(Guid executionId)
        {
            try
            {
                reportExecutionMonitor?.Fail(executionId);
            }
            catch
            {
            }
        }



        /// <summary>
        /// Gets a set of data for the given report from an in-memory cache
        /// </summary>
        /// <param name="key">Report Key or ShortURL of the desired Report</param>
        public DataSet GetStorageDataTableFromMemory(string key)
        {
            // An empty key, or no entry under it (for example after the sliding expiration has
            // lapsed), returns an empty DataSet.
            var ds = new DataSet();

            if (string.IsNullOrEmpty(key))
            {
                return ds;
            }
            var container = cache.Get<DataContainer>(key);
            if (container != null && container.Output != null)
            {
                using (MemoryStream compressedOstream = new MemoryStream(container.Output))
                {
                    // Entries are encrypted but not compressed, and the key itself is the
                    // encryption context, matching SaveReportExecutionToCache. That method stores
                    // under the short URL, so the key has to be the short URL.
                    MemoryStream encryptedOstream = encryptionServiceCBC.Decrypt(compressedOstream, key, EncryptionPurpose.ReportData);
                    ds.ReadXml(encryptedOstream);
                }
            }
            return ds;
        }

        /// <summary>
        /// Gets a report details for given report from the memory
        /// </summary>
        /// <param name="key">Report Key or ShortURL of the desired Report</param>
        public DataStorageViewModel GetDataStorageDetailsFromMemory(string key)
        {
            // Reads the stored row by short URL rather than the memory cache, so the details stay
            // available after the cached data has expired.
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }

            DataStorage dataStorage = dbContext.DataStorages.Include(r => r.Report)
                .Include(r => r.ViewRoles)
                .ThenInclude(r => r.ConnectionProfile).FirstOrDefault(s => s.ShortURL == key);

            if (dataStorage == null)
            {
                return null;
            }
            return mapper.Map<DataStorageViewModel>(dataStorage);
        }

        /// <summary>
        /// Gets a report details for given report
        /// </summary>
        /// <param name="storageId">Storage Id of the desired Report</param>
        /// <param name="roleId">The current user's RoleId</param>
        public DataStorageViewModel GetDataStorageDetails(string storageId, string roleId)
        {
            // An empty storageId returns this blank model rather than null.
            var dataStorageViewModel = new DataStorageViewModel();
            if (!string.IsNullOrEmpty(storageId))
            {
                // The second test also catches whitespace. A blank role id becomes null, so the
                // query looks for rows saved without a role rather than rows whose RoleId is an
                // empty string.
                if (string.IsNullOrEmpty(roleId) || string.IsNullOrWhiteSpace(roleId))
                {
                    roleId = null;
                }

                // Both Id and RoleId must match. A row saved for a role is not found when it is
                // requested with a different role or with no role.
                DataStorage dataStorage = dbContext.DataStorages.Include(s => s.Report).Include(s => s.Role)
                    .FirstOrDefault(s => s.Id == storageId && s.RoleId == roleId);

                if (dataStorage == null)
                {
                    // A row that is missing or has a mismatched role throws, unlike the short-URL
                    // overload, which returns null.
                    throw new ArgumentNullException(nameof(dataStorage));
                }

                dataStorageViewModel = mapper.Map<DataStorageViewModel>(dataStorage);
            }

            return dataStorageViewModel;
        }

        /// <summary>
        /// Gets a report details for given report
        /// </summary>
        /// <param name="shortUrl">ShortURL of the desired Report</param>
        public DataStorageViewModel GetDataStorageDetails(string shortUrl)
        {
            // An empty short URL returns a blank model and an unknown one returns null, so callers
            // must handle both cases.
            var dataStorageViewModel = new DataStorageViewModel();
            if (!string.IsNullOrEmpty(shortUrl))
            {
                DataStorage dataStorage = dbContext.DataStorages.Include(s => s.Report).Include(s => s.Role).FirstOrDefault(s => s.ShortURL == shortUrl);

                if (dataStorage == null)
                {
                    return null;
                }

                dataStorageViewModel = mapper.Map<DataStorageViewModel>(dataStorage);
            }

            return dataStorageViewModel;
        }

        /// <summary>
        /// Gets a set of parameters from the given report
        /// </summary>
        /// <param name="key">Report Key or ShortURL of the desired Report</param>
        public IEnumerable<Parameter> GetParametersValuesFromMemory(string key)
        {
            var parameters = new List<Parameter>();


            // The row is found by short URL, but the parameter cache is keyed on the row Id, so
            // this method and GetParametersValues share entries for the same row. An unknown key
            // falls through and returns the empty list.
            DataStorage dataStorage = dbContext.DataStorages.Include(r => r.Report)
                .Include(r => r.Data).FirstOrDefault(s => s.ShortURL == key);
            if (dataStorage != null)
            {
                var expirationTimeSpan = TimeSpan.FromMinutes(options.Value.VisualizeReportCacheSlidingExpiration);

                return completedReportDataSetCache.GetOrCreateParameters(currentUserId, dataStorage.Id, expirationTimeSpan, () =>
                {
                    // Decompresses first and then decrypts, which reverses the writers: they
                    // encrypt first and then compress. The ReportParameters purpose keeps this
                    // blob separate from the ReportData output under the same row Id.
                    using var compressedOstream = streamZipService.Decompress(new MemoryStream(dataStorage.Data.Parameters));
                    using var encryptedOstream = encryptionServiceCBC.Decrypt(compressedOstream, dataStorage.Id,
                        EncryptionPurpose.ReportParameters);
                    var serializer = new XmlSerializer(typeof(List<Parameter>));
                    return (List<Parameter>)serializer.Deserialize(encryptedOstream);
                });
            }


            return parameters;
        }



        /// <summary>
        /// Gets a set of parameters from the given report
        /// </summary>
        /// <param name="storageId">Storage Id of the desired Report</param>
        /// <param name="roleId">The current user's RoleId</param>
        public IEnumerable<Parameter> GetParametersValues(string storageId, string roleId)
        {
            var expirationTimeSpan = TimeSpan.FromMinutes(options.Value.VisualizeReportCacheSlidingExpiration);
            return completedReportDataSetCache.GetOrCreateParameters(currentUserId, storageId, expirationTimeSpan, () =>
            {
                var parameters = new List<Parameter>();
                // Only the Data navigation is loaded. A row whose Parameters blob is null yields
                // an empty list, and that empty list is what this factory returns to the cache.
                byte[] parametersData = dbContext.DataStorages.Include("Data").FirstOrDefault(s => s.Id == storageId)
                    .Data.Parameters;
                if (parametersData != null)
                {
                    using var compressedOstream = streamZipService.Decompress(new MemoryStream(parametersData));
                    using var encryptedOstream = encryptionServiceCBC.Decrypt(compressedOstream, storageId,
                        EncryptionPurpose.ReportParameters);
                    var serializer = new XmlSerializer(typeof(List<Parameter>));
                    parameters = (List<Parameter>)serializer.Deserialize(encryptedOstream);
                }

                return parameters;
            });
        }

        /// <summary>
        /// Gets a list with saved reports
        /// </summary>
        /// <param name="userId">The id of the user to gets the Saved Reports for</param>
        public async Task<IEnumerable<DataStorageViewModel>> GetDataStoragesAsync(string userId)
        {
            var result = new List<DataStorageViewModel>();

            // An unknown user throws instead of producing an empty list.
            IdentityUser user = await userManager.FindByIdAsync(userId).ConfigureAwait(false);
            if (user == null)
            {
                throw new ArgumentException("User is missing");
            }
            // Role names, not ids, are used to find the role-shared rows below.
            IList<string> roles = await userManager.GetRolesAsync(user).ConfigureAwait(false);

            //userId
            var userStorage = dbContext.DataStorages.Include(s => s.Report).Include(s => s.Role)
                .Include(s => s.ViewRoles)
                .ThenInclude(v => v.ConnectionProfile).Where(s => s.UserId == userId).ToList();

            // Rows shared with any of the user's roles, matched on the name of the row's Role
            // navigation.
            var roleStorage = dbContext.DataStorages.Include(s => s.Report).Include(s => s.Role)
                .Include(s => s.ViewRoles)
                .ThenInclude(v => v.ConnectionProfile).WhereEqualsAny(roles, s => s.Role.Name).ToList();
            // Appends only the role rows whose Id is not already in the list, so a row that the
            // user owns and that is also shared with their role appears once. With own rows {A, B}
            // and role rows {B, C}, the result is A, B, C.
            userStorage.AddRange(roleStorage.Where(s => userStorage.All(u => u.Id != s.Id)));
            if (userStorage.Any())
            {
                var userMappedResponse = this.mapper.Map<List<DataStorageViewModel>>(userStorage);
                result.AddRange(userMappedResponse);
            }
            return result;

        }

        /// <summary>
        /// Gets a list with saved reports
        /// </summary>
        /// <param name="userId">The id of the user to gets the Saved Reports for</param>
        public async Task<IEnumerable<DataStorageViewModel>> GetDataStoragesAsync(string userId, DateTime startDate, DateTime endDate)
        {
            var result = new List<DataStorageViewModel>();

            // Uses the same lookup and de-duplication as the overload without dates. Both
            // CreationDate bounds are inclusive, so a row created exactly at endDate is returned.
            IdentityUser user = await userManager.FindByIdAsync(userId).ConfigureAwait(false);
            if (user == null)
            {
                throw new ArgumentException("User is missing");
            }
            IList<string> roles = await userManager.GetRolesAsync(user).ConfigureAwait(false);

            //userId
            var userStorage = dbContext.DataStorages.Include(s => s.Report).Include(s => s.Role)
                .Include(s => s.ViewRoles)
                .ThenInclude(v => v.ConnectionProfile).Where(s => s.UserId == userId).Where(s => s.CreationDate >= startDate && s.CreationDate <= endDate).ToList();

            // Both the user's own rows and the role-shared rows are limited to the date range.
            var roleStorage = dbContext.DataStorages.Include(s => s.Report).Include(s => s.Role)
                .Include(s => s.ViewRoles)
                .ThenInclude(v => v.ConnectionProfile).WhereEqualsAny(roles, s => s.Role.Name).Where(s => s.CreationDate >= startDate && s.CreationDate <= endDate).ToList();
            userStorage.AddRange(roleStorage.Where(s => userStorage.All(u => u.Id != s.Id)));
            if (userStorage.Any())
            {
                var userMappedResponse = this.mapper.Map<List<DataStorageViewModel>>(userStorage);
                result.AddRange(userMappedResponse);
            }
            return result;

        }

        /// <summary>
        /// Gets a list with saved reports
        /// </summary>
        public IEnumerable<DataStorageViewModel> GetDataStorages()
        {
            var result = new List<DataStorageViewModel>();
            // Returns every saved report regardless of owner or role. User is included so that the
            // mapped models can show the owner.
            var storage = dbContext.DataStorages.Include(s => s.Report).Include(s => s.Role).Include(s => s.User)
                .Include(s => s.ViewRoles)
                .ThenInclude(v => v.ConnectionProfile).ToList();

            if (storage.Any())
            {
                var userMappedResponse = this.mapper.Map<List<DataStorageViewModel>>(storage);
                result.AddRange(userMappedResponse);
            }
            return result;
        }

        /// <summary>
        /// Gets a list with saved reports
        /// </summary>
        public IEnumerable<DataStorageViewModel> GetDataStorages(DateTime startDate, DateTime endDate)
        {
            var result = new List<DataStorageViewModel>();
            // Both bounds are inclusive and include the time of day. An endDate at midnight
            // therefore excludes rows created later on that day.
            var storage = dbContext.DataStorages.Include(s => s.Report).Include(s => s.Role).Include(s => s.User)
                .Include(s => s.ViewRoles)
                .ThenInclude(v => v.ConnectionProfile).Where(s => s.CreationDate >= startDate && s.CreationDate <= endDate).ToList();

            if (storage.Any())
            {
                var userMappedResponse = this.mapper.Map<List<DataStorageViewModel>>(storage);
                result.AddRange(userMappedResponse);
            }
            return result;
        }


        /// <summary>
        /// Saves the a viewed reports to use for a later use
        /// </summary>
        /// <param name="reportName">Report view name</param>
        /// <param name="assignmentId">The internal id of the chosen assignment of that report</param>
        /// <param name="paramters">Report paramters values</param>
        /// <param name="userId">The id of the user (if using identity)</param>
        /// <param name="roleId">The id of the role of the current user (if using identity)</param>
        public long? Save(string reportName, string assignmentId, IEnumerable<Parameter> paramters, string userId = null, string roleId = null)
        {
            // Stays null if anything throws before the dataset is written. After that point it
            // holds the XML length even if a later step fails, because the catch only logs.
            long? totalResultsByteCount = null;
            try
            {
                // Throws on missing arguments, an unknown assignment, a role mismatch or an
                // unknown user. The catch below handles these exceptions like any other.
                ValidateReportBeforeSave(reportName, assignmentId, paramters, userId, roleId,
                    out var assignment, out var user);

                using var resultsOstream = new MemoryStream();
                using var encryptedOstream = new MemoryStream();

                LoggingExtension.LogApplication(logger, "DataStoragesService | Retrieving Report Definition: " + reportName,
                    "Executions", null, currentUserId, assignment.ConnectionProfileId, reportName, 13);
                // Loads the view definition and replaces its stored parameters with the submitted
                // values before the query is built.
                ViewInfo view = viewService.GetView(reportName, userId);
                view.Parameters = paramters.ToList();
                // Loads the connection profile by id, because GetDataSet needs its ProfileName.
                assignment.ConnectionProfile = dbContext.ConnectionProfiles.FirstOrDefault(a => a.ConnectionProfileId == assignment.ConnectionProfileId);
                // WriteSchema keeps the column types, so GetStorageDataTable can rebuild typed
                // tables later.
                GetDataSet(view, assignment.ConnectionProfile.ProfileName, assignment.ConnectionProfileId, userId).WriteXml(resultsOstream,
                XmlWriteMode.WriteSchema);
                totalResultsByteCount = resultsOstream.Length;


                // The new GUID Id is also the encryption context for both blobs. RoleId and UserId
                // are stored only when given, and ReportType is copied from the assignment.
                var dataStorage = new DataStorage
                {
                    Id = Guid.NewGuid().ToString(),
                    CreationDate = DateTime.Now,
                    ReportViewId = assignment.ViewId,
                    ReportType = assignment.ReportType,
                    RoleId = (!string.IsNullOrEmpty(roleId)) ? roleId : null,
                    UserId = (user != null) ? user.Id : null,
                    ViewRolesId = assignment.Id,
                    ShortURL = shortUrlService.GetUniqueShortUrl(),
                    StampHash = ScheduleAttribution.FormatCurrentMarker(),
                };
                dbContext.DataStorages.Add(dataStorage);
                // The row is committed before its Data exists. If compression or encryption then
                // fails, the row remains without Data, and GetStorageDataTable returns an empty
                // DataSet for it.
                dbContext.SaveChanges();

                var initialResultsSize = resultsOstream != null ? resultsOstream.Length : 0;
                LoggingExtension.LogApplication(logger, $"DataStoragesService | Starting Compression (Queue): {reportName}, intial size(bytes): {initialResultsSize:n0}",
                 "Executions", null, currentUserId, assignment.ConnectionProfileId, assignment.ViewId, 246);
                // Output is compressed first and then encrypted; GetStorageDataTable reverses this
                // order.
                var compressedOstream = streamZipService.Compress(resultsOstream);
                var compressedResultsSize = compressedOstream != null ? compressedOstream.Length : 0;
                LoggingExtension.LogApplication(logger, $"DataStoragesService | Compression completed; Starting Encryption (Queue): {reportName}, initial size(bytes): {compressedResultsSize:n0}",
                "Executions", null, currentUserId, assignment.ConnectionProfileId, assignment.ViewId, 247);
                using var encryptedTempOstream = encryptionServiceCBC.Encrypt(compressedOstream, dataStorage.Id,
                    EncryptionPurpose.ReportData);
                var encryptedTempResultsSize = encryptedTempOstream != null ? encryptedTempOstream.Length : 0;
                LoggingExtension.LogApplication(logger, $"DataStoragesService | Final Compression (Queue): {reportName}, size(bytes): {encryptedTempResultsSize:n0}", "Executions", null, currentUserId,
                 assignment.ConnectionProfileId, assignment.ViewId, 249);
                // Parameters take the opposite order: XML, then encrypt, then compress.
                // GetParametersValues undoes this by decompressing and then decrypting.
                var serializer = new XmlSerializer(paramters.GetType());
                serializer.Serialize(encryptedOstream, paramters);
                var compressedOstreamParam = encryptionServiceCBC.Encrypt(encryptedOstream, dataStorage.Id,
                    EncryptionPurpose.ReportParameters);
                using var encryptedOstreamParam = streamZipService.Compress(compressedOstreamParam);

                // Attaching the container to the tracked row lets the second SaveChanges persist
                // the data together with the row.
                dataStorage.Data = new DataContainer
                {
                    Output = encryptedTempOstream.ToArray(),
                    Parameters = encryptedOstreamParam.ToArray()
                };
                LoggingExtension.LogApplication(logger, "DataStoragesService | Saving to DB: " + reportName, "Executions",
                 null, currentUserId, assignment.ConnectionProfileId, assignment.ViewId, 248);
                dbContext.SaveChanges();
                LoggingExtension.LogApplication(logger, "DataStoragesService | Saved to DB: " + reportName, "Executions",
                null, currentUserId, assignment.ConnectionProfileId, assignment.ViewId, 250);
            }

            catch (Exception ex)
            {
                // The message includes the full text of the inner exception when there is one. The
                // error is logged and not rethrown, so callers learn of a failure only from the
                // log and the return value.
                string errorMessage = (ex.InnerException == null ? ex.Message ?? "" : $"{ex.Message}; Inner exception:{ex.InnerException}");
                LoggingExtension.LogApplication(logger, $"DataStoragesService | Error saving report to DB: {reportName}, Error Message: {errorMessage}",
                    "Executions", "Error", currentUserId, 0, reportName, 253);
            }
            return totalResultsByteCount;
        }

        /// <summary>
        /// Saves the a viewed reports to use for a later use
        /// </summary>
        /// <param name="reportName">Report view name</param>
        /// <param name="assignmentId">The internal id of the chosen assignment of that report</param>
        /// <param name="paramters">Report paramters values</param>
        /// <param name="fileType">The type of file to use to export the report</param>
        /// <param name="userId">The id of the user (if using identity)</param>
        /// <param name="roleId">The id of the role of the current user (if using identity)</param>
        public long? SaveForDownload(string reportName, string assignmentId, IEnumerable<Parameter> paramters, string fileType, string userId = null, string roleId = null)
        {
            // Checked first, so an unsupported type fails before any query runs. Unlike in Save,
            // exceptions in this method propagate to the caller.
            ValidateFileType(fileType);

            ValidateReportBeforeSave(reportName, assignmentId, paramters, userId, roleId, out var assignment, out var user);

            using var dataStream = new MemoryStream();
            using var fileStream = new MemoryStream();
            using var paramsStream = new MemoryStream();
            ViewInfo viewInfo = viewService.GetView(reportName, userId);
            viewInfo.Parameters = paramters.ToList();
            assignment.ConnectionProfile = dbContext.ConnectionProfiles.FirstOrDefault(a => a.ConnectionProfileId == assignment.ConnectionProfileId);
            // The dataset is used both for its serialized size and as the data source for the
            // finished report.
            DataSet ds = GetDataSet(viewInfo, assignment.ConnectionProfile.ProfileName, assignment.ConnectionProfileId, userId);

            //Serialized the DataSet to memory
            ds.WriteXml(dataStream, XmlWriteMode.WriteSchema);
            // The method returns this size, which is the size of the dataset XML, not of the
            // exported file; dataStream is used only for this length.
            var dataSize = dataStream.Length;

            //Serialized the Parameters to memory
            var serializer = new XmlSerializer(paramters.GetType());
            // paramsStream later becomes the stored Parameters blob, packed the same way as in
            // Save.
            serializer.Serialize(paramsStream, paramters);
            //initialize the report
            string layoutString = "";
            // The finished-report layout is held as a sequence of items. Their texts are
            // concatenated into one XML string, and null items add nothing.
            foreach (var item in viewInfo.FinishedReport)
            {
                layoutString += item?.ToString();
            }
            byte[] byteArray = Encoding.UTF8.GetBytes(layoutString);
            MemoryStream reportStream = new MemoryStream();
            reportStream.Write(byteArray, 0, byteArray.Length);
            // Rewinds to the start, because Write leaves the position at the end and the layout
            // loader reads from the current position.
            reportStream.Position = 0;
            XtraReport report = new XtraReport();
            DevExpress.Utils.DeserializationSettings.InvokeTrusted(() =>
            {
                report.LoadLayoutFromXml(reportStream);
            });

            // For each submitted parameter, the first view parameter with the same name gets the
            // submitted QueryValue as its Value, so the bound report shows the values that were
            // queried.
            foreach (var param in paramters)
            {
                for (int i = 0; i < viewInfo.Parameters.Count; i++)
                {
                    if (param.Name == viewInfo.Parameters[i].Name)
                    {
                        viewInfo.Parameters[i].Value = param.QueryValue;
                        break;
                    }
                }

            }
            // Keeps only the table the layout binds to: Details drops Summary and Summary drops
            // Details, while any other value keeps both. DataTableCollection.Remove throws when no
            // table has the given name.
            switch (viewInfo.FinishedReportDatatable)
            {
                case "Details":
                    ds.Tables.Remove("Summary");
                    break;
                case "Summary":
                    ds.Tables.Remove("Details");
                    break;

            }

            LoggingExtension.LogApplication(logger, "DataStoragesService | Binding Finished Report Datasource: " + viewInfo.FinishedReportDatatable, "WebReports",
                null, userId, assignment.ConnectionProfileId, assignment.ViewId, 114);
            try
            {
                // A binding failure is logged and swallowed, and the export below then runs on the
                // report as loaded.
                report = bindFRService.BindReport(report, ds, viewInfo);
            }
            catch (Exception ex)
            {
                LoggingExtension.LogApplication(logger, "Error : DataStoragesService | Error binding Finished Report Datasource: " + ex.Message, "Executions",
                    "Error", userId, assignment.ConnectionProfileId, assignment.ViewId, 115);
            }

            //generates the report to the required file format
            CreateReportFileStream(fileType, fileStream, report, Path.GetFileNameWithoutExtension(viewInfo.ViewName), userId);
            // Strips the separator suffix, so the stored ExportFileType is one of .XLSX, .XLS,
            // .PDF, .DOCX, .PRNX or .CSV.
            fileType = fileType.Replace("(comma)", "");
            fileType = fileType.Replace("(pipe)", "");
            fileType = fileType.Replace("(tab)", "");
            // ReportType is fixed as "Finished Report" and the export type is recorded.
            // GetFileForDownload and UpdateForDownload use it to label and regenerate the file.
            var dataStorage = new DataStorage
            {
                Id = Guid.NewGuid().ToString(),
                ExportFileType = fileType,
                CreationDate = DateTime.Now,
                ReportViewId = assignment.ViewId,
                ReportType = "Finished Report",
                RoleId = (!string.IsNullOrEmpty(roleId)) ? roleId : null,
                UserId = (user != null) ? user.Id : null,
                ViewRolesId = assignment.Id,
                ShortURL = shortUrlService.GetUniqueShortUrl(),
                StampHash = ScheduleAttribution.FormatCurrentMarker(),
            };
            dbContext.DataStorages.Add(dataStorage);
            dbContext.SaveChanges();
            var initialFileSize = fileStream != null ? fileStream.Length : 0;
            LoggingExtension.LogApplication(logger, $"DataStoragesService |Starting Encryption (Download): {reportName}, size(bytes) {initialFileSize:n0}",
                    "Executions", null, currentUserId, assignment.ConnectionProfileId, assignment.ViewId, 280);
            // Download files are encrypted first and then compressed, the opposite of Save's order
            // for data. GetFileForDownload undoes this by decompressing and then decrypting.
            var encryptedResultsOstream = encryptionServiceCBC.Encrypt(fileStream, dataStorage.Id,
                EncryptionPurpose.ReportData);
            var encryptedResultsSize = encryptedResultsOstream != null ? encryptedResultsOstream.Length : 0;
            LoggingExtension.LogApplication(logger, $"DataStoragesService |Encryption Completed, Starting compression (Download): {reportName}, size(bytes) {encryptedResultsSize:n0}",
                "Executions", null, currentUserId, assignment.ConnectionProfileId, assignment.ViewId, 281);
            var encryptedResultsOstreamCompressed = streamZipService.Compress(encryptedResultsOstream);
            var compressedResultsSize = encryptedResultsOstreamCompressed != null ? encryptedResultsOstreamCompressed.Length : 0;
            LoggingExtension.LogApplication(logger, $"DataStoragesService |Encryption/Compression Completed (Download): {reportName}, final size(bytes) {compressedResultsSize:n0}",
                "Executions", null, currentUserId, assignment.ConnectionProfileId, assignment.ViewId, 282);

            // Parameters use the same encrypt-then-compress packing as in Save, so
            // GetParametersValues reads them the same way for either kind of row.
            var paramsStreamEncrypted = encryptionServiceCBC.Encrypt(paramsStream, dataStorage.Id,
                EncryptionPurpose.ReportParameters);
            using var paramsStreamCompressed = streamZipService.Compress(paramsStreamEncrypted);
            dataStorage.Data = new DataContainer
            {
                Output = encryptedResultsOstreamCompressed.ToArray(),
                Parameters = paramsStreamCompressed.ToArray()
            };
            dbContext.SaveChanges();

            return dataSize;
        }

        /// <summary>
        /// Validates that the requested export file type is supported
        /// </summary>
        /// <param name="fileType">The type of file to use to export the report</param>
        private void ValidateFileType(string fileType)
        {
            if (string.IsNullOrEmpty(fileType))
            {
                throw new ArgumentNullException(nameof(fileType));
            }

            // Matching is exact and case-sensitive. ".pdf" is rejected, and so is a bare ".CSV",
            // even though CreateReportFileStream accepts it.
            string[] supportedFileTypes = { ".XLSX", ".XLS", ".PDF", ".DOCX", ".PRNX", ".CSV(comma)", ".CSV(pipe)", ".CSV(tab)" };
            if (!supportedFileTypes.Contains(fileType))
            {
                throw new ArgumentException("File type not supported", "ExportType");
            }
        }

        /// <summary>
        /// Generates the file to be used
        /// </summary>
        /// <param name="fileType">The type of file to use to export the report</param>
        /// <param name="fileStream">The memory stream to write the file</param>
        /// <param name="report">Finsihed report</param>
        /// <param name="viewName">View name to be passed to the hyperlink query</param>
        /// <param name="userID">the user to pass the to hyperlink query</param>
        private void CreateReportFileStream(string fileType, MemoryStream fileStream, XtraReport report, string viewName, string userID)
        {

            // Dispatches on the exact file-type string and writes into the caller's stream. Any
            // value outside these cases throws ArgumentException.
            switch (fileType)
            {
                case ".DOCX":
                    report.ExportToDocx(fileStream);
                    break;
                case ".PDF":
                    report.ExportToPdf(fileStream);
                    break;
                case ".XLS":
                    report.ExportToXls(fileStream);
                    break;
                // A stored export keeps ".CSV" without its separator (SaveForDownload); it runs again with commas.
                case ".CSV":
                case ".CSV(comma)":
                    CsvExportOptions exportComma = new CsvExportOptions();
                    exportComma.Separator = ",";
                    report.ExportToCsv(fileStream, exportComma);
                    break;
                case ".CSV(pipe)":
                    CsvExportOptions exportPipe = new CsvExportOptions();
                    exportPipe.Separator = "|";
                    report.ExportToCsv(fileStream, exportPipe);
                    break;
                case ".CSV(tab)":
                    CsvExportOptions exportTab = new CsvExportOptions();
                    exportTab.Separator = "\t";
                    report.ExportToCsv(fileStream, exportTab);
                    break;
                case ".XLSX":
                    // Only XLSX checks the report script for hyperlink definitions. With none it
                    // uses the plain export; otherwise it takes the Spreadsheet route in
                    // SetHyperLinks.
                    List<ScriptHyperLink> scriptHyperLinks = GetScriptHyperLinks(report.ScriptsSource, viewName, userID);
                    if (scriptHyperLinks.Count > 0)
                    {
                        SetHyperLinks(scriptHyperLinks, fileStream, report, viewName, userID);
                    }
                    else
                    {
                        report.ExportToXlsx(fileStream);
                    }

                    break;
                case ".PRNX":
                    // Builds the document pages first, then saves the printing system's native
                    // document instead of an exported format.
                    report.CreateDocument();
                    report.PrintingSystem.SaveDocument(fileStream);
                    break;
                default:
                    throw new ArgumentException("Format not supported");
            }
        }

        /// <summary>
        /// Uses the DevExpress Spreadsheet to create a hyperlink for the passed workshet and cell and to convert the final report to xlsx instead of hte native XtraReports export
        /// </summary>
        /// <param name="hyperlinks">A list of models, one model is created for each hyperlink script in the report. These models have the worksheet, cell, hyperlink and text set</param>
        /// <param name="fileStream">The memory stream to write the file</param>
        /// <param name="report">Finsihed report</param>
        /// <param name="viewName">View name to be passed to the hyperlink query</param>
        /// <param name="userID">the user to pass the to hyperlink query</param>
        public void SetHyperLinks(List<ScriptHyperLink> hyperlinks, MemoryStream fileStream, XtraReport report, string viewName, string userID)
        {
            LoggingExtension.LogApplication(logger, $"DataStoragesService | HyperLinks found, setting HyperLinks",
                    "Executions",
                    "Info", userID, 0, viewName, 150);
            //Export the report to xlsx
            MemoryStream memStream = new MemoryStream();
            // The report is exported to an intermediate XLSX stream, which is rewound and loaded
            // into a Workbook so that links can be placed on named worksheet cells.
            report.ExportToXlsx(memStream);
            Workbook wbook = new Workbook();
            memStream.Position = 0;
            wbook.LoadDocument(memStream, DevExpress.Spreadsheet.DocumentFormat.OpenXml);
            //iterate through each xlsx worksheet to see if a hyperlink needs to be set and set it
            foreach (ScriptHyperLink item in hyperlinks)
            {
                // The worksheet and cell are addressed by the name and reference text parsed from
                // the script, for example sheet "Sheet1" and cell "B2".
                DevExpress.Spreadsheet.Worksheet worksheet = wbook.Worksheets[item.Worksheet];
                DevExpress.Spreadsheet.Cell cell = worksheet.Cells[item.Cell];

                // When Text contains CELL.VALUE in any letter case, the cell's current value
                // becomes the display text, so the exported value stays visible. Otherwise the
                // literal Text is shown.
                if (item.Text.ToUpper().Contains("CELL.VALUE"))
                {
                    worksheet.Hyperlinks.Add(cell, item.HyperLink, false, cell.Value.ToString());
                }
                else
                {

                    worksheet.Hyperlinks.Add(cell, item.HyperLink, false, item.Text);
                }
            }
            // The whole workbook, links included, is written to the caller's stream in OpenXml
            // format. The intermediate stream is then released.
            wbook.SaveDocument(fileStream, DevExpress.Spreadsheet.DocumentFormat.OpenXml);
            memStream.Dispose();
            memStream = null;


        }

        /// <summary>
        /// Gets all the hyperlink scripts from a single xtrareport script source by splitting thru the "HyperLinks;" delimiter
        /// </summary>
        public List<ScriptHyperLink> GetScriptHyperLinks(string script, string viewName, string userID)
        {
            List<ScriptHyperLink> scriptHyperLinks = new List<ScriptHyperLink>();
            try
            {
                LoggingExtension.LogApplication(logger, $"DataStoragesService | Checking for Script HyperLinks",
                    "Executions",
                    "Info", userID, 0, viewName, 179);
                // Each piece after a "HyperLinks;" marker holds one link. Empty pieces are removed
                // first, and index 0 is skipped as the text before the first marker.
                string[] hyperLinkScripts = script.Split("HyperLinks;", StringSplitOptions.RemoveEmptyEntries);
                if (hyperLinkScripts.Length > 1)
                {
                    for (int i = 1; i < hyperLinkScripts.Length; i++)
                    {
                        // Splitting on "||" gives the Worksheet, Cell, HyperLink and Text fields,
                        // each with its label removed. For "
                        // Worksheet:Sheet1||Cell:B2||HyperLink:Target||Text:cell.value" this
                        // yields Sheet1, B2, Target and cell.value.
                        string[] scriptDetails = hyperLinkScripts[i].Split("||");
                        // A piece with a single field is skipped. A piece with two or three fields
                        // makes the indexing below throw, and the catch then logs and returns the
                        // links read before it.
                        if (scriptDetails.Length > 1)
                        {
                            ScriptHyperLink itemLink = new ScriptHyperLink()
                            {
                                Worksheet = scriptDetails[0].Replace("Worksheet:", "").Trim(),
                                Cell = scriptDetails[1].Replace("Cell:", "").Trim(),
                                HyperLink = scriptDetails[2].Replace("HyperLink:", "").Trim(),
                                Text = scriptDetails[3].Replace("Text:", "").Trim()
                            };
                            scriptHyperLinks.Add(itemLink);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A null script or a malformed piece ends parsing, and the list built so far is
                // returned. The XLSX export uses the plain path only when that list is empty.
                LoggingExtension.LogApplication(logger, $"DataStoragesService | Error Reading Script HyperLinks",
                    "Executions",
                    "Error", userID, 0, viewName, 178);
            }
            return scriptHyperLinks;

        }

        /// <summary>
        /// Gets the file for download
        /// </summary>
        /// <param name="storageId">File id</param>
        public DownloadFile GetFileForDownload(string storageId)
        {
            if (string.IsNullOrEmpty(storageId))
            {
                throw new ArgumentNullException(nameof(storageId));
            }

            DataStorage dataStorage = dbContext.DataStorages.Include(r => r.Report).Include(r => r.Data).FirstOrDefault(s => s.Id == storageId);
            if (dataStorage == null)
            {
                return null;
            }
            // Reverses SaveForDownload: decompress, then decrypt with the row Id under ReportData.
            // The result is the exported file stream, returned unchanged.
            var encryptedOstreamCompressed = streamZipService.Decompress(new MemoryStream(dataStorage.Data.Output));
            var encryptedOstream = encryptionServiceCBC.Decrypt(encryptedOstreamCompressed, dataStorage.Id,
                EncryptionPurpose.ReportData);
            // Extension comes from ExportFileType, which for CSV no longer carries the separator
            // suffix.
            return new DownloadFile
            {
                Id = dataStorage.Id,
                Extension = dataStorage.ExportFileType,
                ReportName = dataStorage.Report.Name,
                Output = encryptedOstream,
                ShortURL = dataStorage.ShortURL
            };
        }

        /// <summary>
        /// Updates the a saved reports to use for a later use
        /// </summary>
        /// <param name="storageId">Storage Id of the report to update</param>
        /// <param name="reportName">Report view name</param>
        /// <param name="assignmentId">The internal id of the chosen assignment of that report</param>
        /// <param name="paramters">Report paramters values</param>
        /// <param name="userId">The id of the user (if using identity)</param>
        /// <param name="roleId">The id of the role of the current user (if using identity)</param>
        public void Update(string storageId, string reportName, string assignmentId, IEnumerable<Parameter> paramters, string userId = null, string roleId = null)
        {
            if (string.IsNullOrEmpty(storageId))
            {
                throw new ArgumentNullException(nameof(storageId));
            }

            // The row must exist. Data is included because only Output is replaced below; the
            // Parameters blob stays as first saved.
            var dataStorage = dbContext.DataStorages.Include(s => s.Data).FirstOrDefault(s => s.Id == storageId);
            if (dataStorage == null)
            {
                throw new ArgumentNullException("storage");
            }

            // Validation uses the reportName and assignment passed in now, which may differ from
            // those the row was first saved with.
            ValidateReportBeforeSave(reportName, assignmentId, paramters, userId, roleId, out var assignment, out var user);

            using var resultsOstream = new MemoryStream();
            ViewInfo view = viewService.GetView(reportName, userId);
            LoggingExtension.LogApplication(logger, "DataStoragesService | Updating Queued Report: " + Path.GetFileNameWithoutExtension(view.ViewName), "Executions", null, userId, assignment.ConnectionProfileId, assignment.ViewId, 62);
            view.Parameters = paramters.ToList();
            assignment.ConnectionProfile = dbContext.ConnectionProfiles.FirstOrDefault(a => a.ConnectionProfileId == assignment.ConnectionProfileId);
            GetDataSet(view, assignment.ConnectionProfile.ProfileName, assignment.ConnectionProfileId, userId).WriteXml(resultsOstream, XmlWriteMode.WriteSchema);
            var initialResultsSize = resultsOstream != null ? resultsOstream.Length : 0;
            LoggingExtension.LogApplication(logger, $"DataStoragesService | Starting Compression: {reportName}, intial size(bytes): {initialResultsSize:n0}",
                "Executions", null, currentUserId, assignment.ConnectionProfileId, assignment.ViewId, 274);
            // Uses the same compress-then-encrypt order and row-Id context as Save, so
            // GetStorageDataTable reads updated rows the same way.
            var compressedOstream = streamZipService.Compress(resultsOstream);
            var compressedResultsSize = compressedOstream != null ? compressedOstream.Length : 0;
            LoggingExtension.LogApplication(logger, $"DataStoragesService | Compression completed; Starting Encryption: {reportName}, initial size(bytes): {compressedResultsSize:n0}",
             "Executions", null, currentUserId, assignment.ConnectionProfileId, assignment.ViewId, 275);
            var encryptedOstream = encryptionServiceCBC.Encrypt(compressedOstream, dataStorage.Id,
                EncryptionPurpose.ReportData);
            var encryptedResultsSize = encryptedOstream != null ? encryptedOstream.Length : 0;
            LoggingExtension.LogApplication(logger, $"DataStoragesService | Final Compression: {reportName}, size(bytes): {encryptedResultsSize:n0}",
                "Executions", null, currentUserId, assignment.ConnectionProfileId, assignment.ViewId, 276);

            // Resetting CreationDate restarts the expiration window that DeleteExpired measures
            // from.
            dataStorage.CreationDate = DateTime.Now;
            dataStorage.ReportViewId = assignment.ViewId;
            dataStorage.ReportType = assignment.ReportType;
            dataStorage.RoleId = (!string.IsNullOrEmpty(roleId)) ? roleId : null;
            dataStorage.UserId = (user != null) ? user.Id : null;
            dataStorage.ViewRolesId = assignment.Id;
            dataStorage.Data.Output = encryptedOstream.ToArray();
            dbContext.SaveChanges();
            // Cleared only after the commit, so the next GetStorageDataTable call decodes the new
            // Output instead of returning the previously cached DataSet.
            completedReportDataSetCache.RemoveStorage(dataStorage.Id);
        }

        /// <summary>
        /// Validation the report before saving it to memory, preventing unwanted exceptions.
        /// Since the actual save to memory has no information from the web report user("authentication"), these checks are to block the actions early, before the real save
        /// </summary>
        private void ValidateReportBeforeSave(string reportName, string assignmentId, IEnumerable<Parameter> paramters, string userId, string roleId, out AspNetViewRoles assignment, out IdentityUser user, bool skipRole = false)
        {
            // All three inputs are required. An empty parameter list is accepted; only null is
            // rejected.
            if (string.IsNullOrEmpty(reportName) || string.IsNullOrEmpty(assignmentId) || paramters == null)
            {
                throw new ArgumentNullException("Input arguments missing");
            }

            // A user id is required on every path, so the user lookup below always runs.
            if (string.IsNullOrEmpty(userId))
            {
                throw new ArgumentNullException("User need to be provided");
            }

            // The assignment is matched by comparing its Id as text with assignmentId, so
            // assignmentId must be the plain integer text, for example "42".
            assignment = dbContext.AspNetViewRoles.Include(a => a.ConnectionProfile)
                       .Include(a => a.Report).FirstOrDefault(a => a.Id.ToString() == assignmentId);

            if (assignment == null) throw new ArgumentNullException(nameof(assignment));

            // The role check applies only when roleId is given and skipRole is false. SaveToMemory
            // passes true, and calls without a role skip the check as well.
            if (!skipRole && !string.IsNullOrEmpty(roleId) && assignment.RoleId != roleId)
            {
                throw new ArgumentException("Roles mismatch");
            }

            user = null;
            if (!string.IsNullOrEmpty(userId))
            {
                // Blocks synchronously on the async Identity lookup; an unknown user id throws.
                user = userManager.FindByIdAsync(userId).GetAwaiter().GetResult();
                if (user == null)
                {
                    throw new ArgumentException("User is missing");
                }
            }

        }
        /// <summary>
        /// Saves the report and returns the report stamphash so that the user can use that Id to retrieve the viewed report in-memory
        /// </summary>
        /// <param name="reportName">Report view name</param>
        /// <param name="assignmentId">The internal id of the chosen assignment of that report</param>
        /// <param name="paramters">Report paramters values</param>
        /// <param name="userId">The id of the user who is generating the report</param>
        public string SaveToMemory(string reportName, string assignmentId, IEnumerable<Parameter> paramters, string userId)
        {
            // skipRole is true and roleId is null, so only the arguments, the assignment and the
            // user are checked here.
            ValidateReportBeforeSave(reportName, assignmentId, paramters, userId, null, out var assignment, out var user, true);

            // Everything is passed at this point. Start (non-blocking) queue-wait tracking for this in-memory report synchronously.
            var executionId = StartInMemoryExecution(reportName, assignment, user);

            try
            {
                // Holds the serialized parameter XML. It is packed and stored only when a new row
                // is created.
                using (var encryptedOstream = new MemoryStream())
                {
                    var serializer = new XmlSerializer(paramters.GetType());
                    serializer.Serialize(encryptedOstream, paramters);

                    // The stamp text is assignmentId|connectionProfileId| followed by each
                    // parameter's hash string, plus the values of the user-defined fields that the
                    // report query uses. For assignment 7, profile 3, no parameters and no such
                    // fields, it is "7|3|".
                    string paramtersString = GetParamtersString(paramters, assignmentId, assignment.ConnectionProfileId.ToString());
                    string udfs = GetReportUDFS(reportName, assignment.ConnectionProfile.ProfileName);
                    // The SHA-256 of that text identifies a run, so identical requests on the same
                    // assignment map to one stored row.
                    string newStampHash = encryptionServiceCBC.GetSHA256Hash(paramtersString + udfs);

                    // A match needs type InMemory, the same assignment and the same hash. Runs
                    // that differ in any parameter or in any used user-defined value get separate
                    // rows.
                    DataStorage inMemoryReport = FindExisintgInMemoryReport(assignment, newStampHash);
                    bool inMemoryReportExists = inMemoryReport != null;

                    // An existing row only has LastUsed refreshed, which keeps it out of
                    // DeleteInMemoryReportsAfterInactivity.
                    if (inMemoryReport != null)
                    {
                        inMemoryReport.LastUsed = DateTime.Now;
                    }
                    else
                    {
                        // A new row belongs to the user alone (RoleId is null) and gets a unique
                        // short URL, which becomes the caller's handle.
                        inMemoryReport = new DataStorage
                        {
                            Id = Guid.NewGuid().ToString(),
                            CreationDate = DateTime.Now,
                            ReportViewId = assignment.ViewId,
                            ReportType = "InMemory",
                            RoleId = null,
                            UserId = user.Id,
                            ViewRolesId = assignment.Id,
                            ShortURL = shortUrlService.GetUniqueShortUrl(),
                            LastUsed = DateTime.Now
                        };
                        dbContext.DataStorages.Add(inMemoryReport);
                    }

                    // Saves the row first; its Data is attached and saved in a second step.
                    dbContext.SaveChanges();

                    // Parameters and the stamp hash are written only for new rows.
                    if (!inMemoryReportExists)
                    {
                        // Encrypt, then compress, with the row Id as context: the same packing
                        // Save uses for parameters.
                        using var encryptedOstreamParam = encryptionServiceCBC.Encrypt(encryptedOstream, inMemoryReport.Id,
                            EncryptionPurpose.ReportParameters);
                        using var compressedOstreamParam = streamZipService.Compress(encryptedOstreamParam);
                        inMemoryReport.Data = new DataContainer();
                        inMemoryReport.Data.Parameters = compressedOstreamParam.ToArray();
                        inMemoryReport.StampHash = newStampHash;
                        dbContext.SaveChanges();
                    }

                    // The query runs on every call, even when the row already existed, so the
                    // cache holds the result of this run. The XML size is reported to the monitor.
                    var savedCacheBytes = SaveReportExecutionToCache(reportName, paramters, assignment, inMemoryReport);
                    CompleteInMemoryExecution(executionId, savedCacheBytes);

                    // Callers read the results back with this short URL through
                    // GetStorageDataTableFromMemory.
                    return inMemoryReport.ShortURL;
                }
            }
            catch
            {
                // Marks the monitored run as failed and rethrows the original exception.
                FailInMemoryExecution(executionId);
                throw;
            }
        }

        private Guid StartInMemoryExecution(string reportName, AspNetViewRoles assignment, IdentityUser user)
        {
            // Best-effort: never let execution-monitor bookkeeping break report generation.
            try
            {
                // The metadata names the report, its connection and the user, tagged as an
                // interactive run. A null result from Start becomes Guid.Empty.
                return reportExecutionMonitor?.Start(new QueueWorkItemMetadata
                {
                    ReportName = reportName,
                    ReportDescription = assignment?.Report?.Description,
                    ConnectionName = assignment?.ConnectionProfile?.ProfileName,
                    UserId = user?.Id,
                    UserName = user?.UserName,
                    QueueType = "Interactive",
                    Action = "Run Report"
                }) ?? Guid.Empty;
            }
            catch
            {
                return Guid.Empty;
            }
        }

        private void CompleteInMemoryExecution(Guid executionId, long? resultDataBytes)
        {
            // Best-effort: never let execution-monitor bookkeeping break report generation.
            try
            {
                reportExecutionMonitor?.Complete(executionId, resultDataBytes);
            }
            catch
            {
            }
        }

        private void FailInMemoryExecution(Guid executionId)
        {
            // Best-effort: never let execution-monitor bookkeeping break report generation.
            try
            {
                reportExecutionMonitor?.Fail(executionId);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs the report and re-stamps the row when any parameter has a query override. It then
        /// stores the encrypted dataset XML in IMemoryCache under the row's short URL and returns
        /// the XML length.
        /// </summary>
        private long SaveReportExecutionToCache(string reportName, IEnumerable<Parameter> paramters, AspNetViewRoles assignment, DataStorage inMemoryReport)
        {
            // The view is loaded for currentUserId, not for the row's owner, and the submitted
            // values replace its stored parameters.
            var view = viewService.GetView(reportName, currentUserId);
            view.Parameters = paramters.ToList();
            LoggingExtension.LogApplication(logger, "DataStoragesService | Save To Memory Initiated: " + Path.GetFileNameWithoutExtension(view.ViewName), "Executions", null, currentUserId, assignment.ConnectionProfileId, assignment.ViewId, 61);
            using (var resultsOstream = new MemoryStream())
            {
                var user = userManager.FindByIdAsync(inMemoryReport.UserId).GetAwaiter().GetResult();
                DataSet ds = GetDataSet(view, assignment.ConnectionProfile.ProfileName, assignment.ConnectionProfileId,
  currentUserId);
                // One parameter with QueryOverride_Enabled is enough to re-stamp the row.
                var checkForOverride = false;
                foreach (var v in view.Parameters)
                {
                    if (v.QueryOverride_Enabled)
                    {
                        checkForOverride = true;
                        break;
                    }
                }

                if (checkForOverride)
                {
                    var serializer = new XmlSerializer(paramters.GetType());
                    using var paramterOverridePreSave = new MemoryStream();
                    // Serialized after GetDataSet has run, so the stored parameters and the hash
                    // reflect view.Parameters as they stand after the query was built.
                    serializer.Serialize(paramterOverridePreSave, view.Parameters);

                    //Stamp hash
                    string postOverrideParamtersString = GetParamtersString(view.Parameters, assignment.Id.ToString(),
                        assignment.ConnectionProfileId.ToString());
                    string udfs = GetReportUDFS(reportName, assignment.ConnectionProfile.ProfileName);
                    // Computed the same way as in SaveToMemory. assignment.Id.ToString() equals
                    // the assignmentId used there, because the assignment was found by exactly
                    // that comparison.
                    string stampHash = encryptionServiceCBC.GetSHA256Hash(postOverrideParamtersString + udfs);

                    //params save
                    var encryptedOstreamParam = encryptionServiceCBC.Encrypt(paramterOverridePreSave, inMemoryReport.Id,
                        EncryptionPurpose.ReportParameters);
                    // Replaces the Data container with one that holds only Parameters. The output
                    // of these rows lives in IMemoryCache, not in Data.Output.
                    var compressedOstreamParam = streamZipService.Compress(encryptedOstreamParam);
                    inMemoryReport.Data = new DataContainer();
                    inMemoryReport.Data.Parameters = compressedOstreamParam.ToArray();
                    inMemoryReport.StampHash = stampHash;

                    dbContext.Update(inMemoryReport);
                    dbContext.SaveChanges();
                }
                ds.WriteXml(resultsOstream, XmlWriteMode.WriteSchema);
                var resultSize = resultsOstream.Length;
                // Encrypted but not compressed, with the short URL as context, matching
                // GetStorageDataTableFromMemory.
                var encryptedTempOstream = encryptionServiceCBC.Encrypt(resultsOstream, inMemoryReport.ShortURL,
                    EncryptionPurpose.ReportData);
                // Any previous entry for this short URL is removed before the new one is set, so a
                // repeated run replaces the earlier result.
                var container = cache.Get<DataContainer>(inMemoryReport.ShortURL);
                if (container != null)
                {
                    cache.Remove(inMemoryReport.ShortURL);
                }

                container = new DataContainer { Id = inMemoryReport.Id, Output = encryptedTempOstream.ToArray() };
                // Sliding expiration: each read through GetStorageDataTableFromMemory extends the
                // entry's life by the configured number of minutes.
                cache.Set(inMemoryReport.ShortURL, container, new MemoryCacheEntryOptions { SlidingExpiration = TimeSpan.FromMinutes(options.Value.VisualizeReportCacheSlidingExpiration) });
                var cacheContainer = cache.Get<DataContainer>(inMemoryReport.ShortURL);
                if (container != null)
                {
                    using (var ms = new MemoryStream(cacheContainer.Output))
                    {
                        var decryptedTempOstream = encryptionServiceCBC.Decrypt(ms, inMemoryReport.ShortURL, EncryptionPurpose.ReportData);
                        ds.ReadXml(decryptedTempOstream);
                    }
                }

                // Size of the unencrypted XML, returned to SaveToMemory for monitoring.
                return resultSize;
            }
        }
        /// <summary>
        /// Finds a reusable in-memory row by type, assignment and stamp hash. If several rows
        /// match, FirstOrDefault returns one of them.
        /// </summary>
        private DataStorage FindExisintgInMemoryReport(AspNetViewRoles assignment, string stampHash)
        {
            return dbContext.DataStorages.FirstOrDefault(r => r.ReportType == "InMemory" && r.ViewRolesId == assignment.Id && r.StampHash == stampHash);
        }

        /// <summary>
        /// Builds the report dataset from the passed viewInfo
        /// </summary>
        /// <param name="viewInfo">the view info object that contains all the info on how to build the initial dataset</param>
        private DataSet GetDataSet(ViewInfo viewInfo, string conName, int conID, string userId = null)
        {
            // Falls back to the passed user id when no request user was captured. Once set, it is
            // kept for the rest of this instance.
            if (currentUserId == null)
            {
                currentUserId = userId;
            }
            LoggingExtension.LogApplication(logger,
                   "DataStoragesService | Initializing data retrieval: " + Path.GetFileNameWithoutExtension(viewInfo.ViewName),
                   "Executions", null, currentUserId, conID, viewInfo.ID, 14);

            // With the SingleSummary branch, the BuildDataSet branch with UnionAll and the plain
            // path, the result ends as Details and Summary tables. BuildDataSet without UnionAll
            // keeps per-job tables, and the multi-query and marker paths return their own tables.
            DataSet ds = new DataSet("VDMData");

            // BuildDataSet view of views: each job is queried on its own and adds a _Details table
            // and, when grouped, a _Summary table.
            if (viewInfo.IsVoV && viewInfo.VoVOption == "BuildDataSet")
            {
                LoggingExtension.LogApplication(logger,
                   "DataStoragesService | Processing VoV BuildDataSet: " + Path.GetFileNameWithoutExtension(viewInfo.ViewName),
                   "Executions", null, currentUserId, conID, viewInfo.ID, 15);
                ConnectionProfileViewModel connection = connectionProfileService.GetConnectionProfile(conName);

                bool selectOpen = false;
                SelectPlatform myConnection = new SelectPlatform();

                // For this connection type, one connection is opened up front and reused by every
                // job query. It is closed after all jobs have run.
                if (connection.ConnectionType == "Select Platform")
                {
                    myConnection = new SelectPlatform()
                    {
                        UserName = connection.UserName,
                        Password = connection.Password,
                        DSN = connection.DSN,
                        Server = connection.Server
                    };
                    LoggingExtension.LogApplication(logger, "DataStoragesService | Opening Connection: " + conName, "Executions", null, currentUserId, connection.ConnectionProfileId, null, 16);
                    myConnection.Open();
                    selectOpen = true;
                }

                // Every job shares the parent view's parameters, but each job can run on its own
                // connection profile.
                for (int v = 0; v <= viewInfo.VoVJobs.Count - 1; v++)
                {
                    viewInfo.VoVJobs[v].Parameters = viewInfo.Parameters;
                    //this part of the code is when VoV are used, it changes the connection that is being used by the current query being processed
                    bool overrideConnection = false;
                    string connnameVov = "";
                    // A job runs on the profile listed for its file name in ViewConnections, where
                    // the first match wins; otherwise it runs on the report's connection.
                    if (viewInfo.ViewConnections.Count > 0)
                    {
                        for (int i = 0; i < viewInfo.ViewConnections.Count; i++)
                        {
                            if (viewInfo.ViewConnections[i].ViewName == Path.GetFileName(viewInfo.VoVJobs[v].ViewName))
                            {
                                overrideConnection = true;
                                connnameVov = viewInfo.ViewConnections[i].ProfileName;
                                break;
                            }
                        }
                    }
                    if (overrideConnection == false)
                    {
                        connnameVov = conName;
                    }

                    string querystring = viewService.GetQuery(viewInfo.VoVJobs[v], connnameVov, true);
                    LoggingExtension.LogApplication(logger,
                    "DataStoragesService | Query Generated",
                    "Executions", null, currentUserId, conID, viewInfo.VoVJobs[v].ViewName, 17);

                    DataTable dt = new DataTable("Results");
                    // With a master list, the query is expanded into several search queries. Their
                    // results accumulate in the same table, because dt is passed back into each
                    // SendQuery.
                    if (viewInfo.VoVJobs[v].MasterDeskList != null)
                    {
                        viewInfo.MasterDeskSearchStrings = viewService.GetMasterListQueries(querystring, viewInfo);
                        foreach (string q in viewInfo.MasterDeskSearchStrings)
                        {
                            if (selectOpen)
                            {
                                dt = queryService.SendQuery(myConnection, connnameVov, q, viewInfo.VoVJobs[v], dt, currentUserId);
                            }
                            else
                            {
                                dt = queryService.SendQuery(connnameVov, q, viewInfo.VoVJobs[v], dt, currentUserId);
                            }
                        }
                    }
                    else
                    {
                        if (selectOpen)
                        {
                            dt = queryService.SendQuery(myConnection, connnameVov, querystring, viewInfo.VoVJobs[v], currentUserId);
                        }
                        else
                        {
                            dt = queryService.SendQuery(connnameVov, querystring, viewInfo.VoVJobs[v], currentUserId);
                        }
                    }

                    if (viewInfo.ReplaceNumericNulls)
                    {
                        dt = queryService.ReplaceNumericNulls(dt, conID, viewInfo.ID);
                    }
                    DataTable sum = new DataTable("Summary");
                    List<ExpressionModel> expressions = new List<ExpressionModel>();
                    // The job's embedded expressions are copied into ExpressionModel objects. When
                    // there are any, they add computed columns to the details and later to the
                    // summary.
                    foreach (Expression t in viewInfo.VoVJobs[v].EmbededExpressions)
                    {
                        ExpressionModel exp = new ExpressionModel
                        {
                            ExpressionString = t.Exp,
                            ColumnName = t.Name,
                            DataType = t.DataType,
                            DetailExpression = t.DetailExpression,
                            SummaryExpression = t.SummaryExpression
                        };
                        expressions.Add(exp);
                    }

                    if (expressions.Count > 0)
                    {
                        LoggingExtension.LogApplication(logger,
                            "DataStoragesService | Applying Expressions",
                            "Executions", null, currentUserId, conID, viewInfo.VoVJobs[v].ViewName, 18);
                        expressionService.ApplyExpressionTo(dt, expressions);
                        expressionService.CleanExpressionTable(dt, viewInfo.VoVJobs[v]);
                        LoggingExtension.LogApplication(logger,
                       "DataStoragesService | Applying Expressions Completed",
                       "Executions", null, currentUserId, conID, viewInfo.VoVJobs[v].ViewName, 183);
                    }

                    // A name with a .VDM_ extension keeps its number in the table name. For
                    // "Q1.Sales.vdm_12", the extension is ".vdm_12", Substring(5) gives 12, and
                    // the name without the extension, with dots replaced, gives
                    // "Q1_Sales_12_Details". Other names become "<name>_Details".
                    if (viewInfo.VoVJobs[v].ViewName.ToUpper().Contains(".VDM_"))
                    {
                        int vdm = int.Parse(Path.GetExtension(viewInfo.VoVJobs[v].ViewName).Substring(5));
                        dt.TableName = Path.GetFileNameWithoutExtension(viewInfo.VoVJobs[v].ViewName).Replace(".", "_") + "_" + vdm + "_Details";
                        dt.Namespace = Path.GetFileNameWithoutExtension(viewInfo.VoVJobs[v].ViewName).Replace(".", "_") + "_" + vdm + "_Details";
                    }
                    else
                    {
                        dt.TableName = Path.GetFileNameWithoutExtension(viewInfo.VoVJobs[v].ViewName) + "_Details";
                        dt.Namespace = Path.GetFileNameWithoutExtension(viewInfo.VoVJobs[v].ViewName) + "_Details";
                    }
                    // Only a statement containing VDMEX is applied here, as a DataView row filter
                    // over the fetched rows. ToTable copies the filtered rows into a new table.
                    string expStatement = viewService.GetExpressionFilterStatement(viewInfo.VoVJobs[v], connnameVov, false);
                    if (expStatement.Contains("VDMEX"))
                    {
                        DataView dv = new DataView(dt)
                        {
                            RowFilter = expStatement
                        };
                        dt = dv.ToTable();
                    }
                    // Client-side sorting also goes through a DataView, and ToTable keeps the
                    // sorted order.
                    if (viewInfo.CSSorting)
                    {
                        string clientSideSort = viewService.GetClientSideSortStatement(viewInfo.VoVJobs[v]);
                        DataView dv = new DataView(dt)
                        {
                            Sort = clientSideSort,
                        };
                        dt = dv.ToTable();
                    }
                    if (viewInfo.ReplaceNumericNulls)
                    {
                        dt = queryService.ReplaceNumericNulls(dt, conID, viewInfo.ID);
                    }
                    ds.Tables.Add(dt);
                    // A summary table is produced only for jobs with grouped fields, by grouping
                    // the filtered and sorted details.
                    if (viewInfo.VoVJobs[v].VDMCSGroupedFieldsName.Count > 0)
                    {
                        sum = groupService.GroupBy(dt, viewInfo.VoVJobs[v]);
                        if (expressions.Count > 0)
                        {
                            expressionService.ApplyExpressionTo(sum, expressions, false);
                        }
                        if (viewInfo.VoVJobs[v].ViewName.ToUpper().Contains(".VDM_"))
                        {
                            int vdm = int.Parse(Path.GetExtension(viewInfo.VoVJobs[v].ViewName).Substring(5));
                            sum.TableName = Path.GetFileNameWithoutExtension(viewInfo.VoVJobs[v].ViewName).Replace(".", "_") + "_" + vdm + "_Summary";
                            sum.Namespace = Path.GetFileNameWithoutExtension(viewInfo.VoVJobs[v].ViewName).Replace(".", "_") + "_" + vdm + "_Summary";
                        }
                        else
                        {
                            sum.TableName = Path.GetFileNameWithoutExtension(viewInfo.VoVJobs[v].ViewName) + "_Summary";
                            sum.Namespace = Path.GetFileNameWithoutExtension(viewInfo.VoVJobs[v].ViewName) + "_Summary";
                        }
                        ds.Tables.Add(sum);
                    }
                }
                // UnionAll replaces the per-job tables with one Details table built from them and
                // an empty Summary table.
                if (viewInfo.VoVSettings.UnionAll)
                {
                    // Without MergeColumns, every column is prefixed with its table name, so
                    // "Amount" in "Sales_Details" becomes "Sales_Details_Amount" and same-named
                    // columns from different jobs stay apart. With MergeColumns, same-named
                    // columns line up in the merge.
                    if (viewInfo.VoVSettings.MergeColumns == false)
                    {
                        for (int i = 0; i <= ds.Tables.Count - 1; i++)
                        {
                            for (int j = 0; j <= ds.Tables[i].Columns.Count - 1; j++)
                            {
                                ds.Tables[i].Columns[j].ColumnName = ds.Tables[i].TableName + "_" + ds.Tables[i].Columns[j].ColumnName;
                            }
                        }
                    }
                    //Cmbining all detail datatable, into one
                    var detailsTable = ds.Tables[0].Copy();
                    // A copy of the first table, which is the first job's details, seeds the
                    // merged Details table.
                    detailsTable.TableName = "Details";
                    detailsTable.Namespace = "Details";

                    // Later tables are merged only when their name ends with _Details.
                    // MissingSchemaAction.Add adds any columns the seed lacks.
                    for (int i = 1; i <= ds.Tables.Count - 1; i++)
                        if (ds.Tables[i].TableName.EndsWith("_Details"))
                            detailsTable.Merge(ds.Tables[i].Copy(), true, MissingSchemaAction.Add);

                    // The per-job tables, summaries included, are discarded here.
                    ds = new DataSet("VDMData");
                    ds.Tables.Add(detailsTable);
                    ds.Tables.Add(new DataTable("Summary"));
                }
                if (selectOpen)
                {
                    LoggingExtension.LogApplication(logger, "DataStoragesService | Closing Connection: " + conName, "Executions", null, currentUserId, connection.ConnectionProfileId, null, 19);
                    myConnection.Close();
                }
            }
            else if (viewInfo.IsVoV | viewInfo.VoVOption == "SingleSummary")
            {
                // Entered when the view is a view of views with any other option, or when the
                // option is SingleSummary. The | operator evaluates both sides.
                List<ExpressionModel> expressions = new List<ExpressionModel>();

                for (int v = 0; v <= viewInfo.VoVJobs.Count - 1; v++)
                {
                    viewInfo.VoVJobs[v].Parameters = viewInfo.Parameters;
                    //this part of the code is when VoV are used, it changes the connection that is being used by the current query being processing
                    bool overrideConnection = false;
                    string connnameVov = "";

                    if (viewInfo.ViewConnections.Count > 0)
                    {
                        for (int i = 0; i < viewInfo.ViewConnections.Count; i++)
                        {
                            if (viewInfo.ViewConnections[i].ViewName == Path.GetFileName(viewInfo.VoVJobs[v].ViewName))
                            {
                                overrideConnection = true;
                                connnameVov = viewInfo.ViewConnections[i].ProfileName;
                                break;
                            }
                        }
                    }
                    if (overrideConnection == false)
                    {
                        connnameVov = conName;
                    }

                    string querystring = viewService.GetQuery(viewInfo.VoVJobs[v], connnameVov, true);
                    LoggingExtension.LogApplication(logger,
                    "DataStoragesService | Query Generated",
                    "Executions", null, currentUserId, conID, Path.GetFileNameWithoutExtension(viewInfo.VoVJobs[v].ViewName), 20);
                    DataTable dt = new DataTable("Results");
                    if (viewInfo.VoVJobs[v].MasterDeskList != null)
                    {
                        LoggingExtension.LogApplication(logger,
                        "DataStoragesService | MasterDesk Detected",
                        "Executions", null, currentUserId, conID, Path.GetFileNameWithoutExtension(viewInfo.VoVJobs[v].ViewName), 21);
                        viewInfo.MasterDeskSearchStrings = viewService.GetMasterListQueries(querystring, viewInfo);
                        foreach (string q in viewInfo.MasterDeskSearchStrings)
                        {
                            dt = queryService.SendQuery(connnameVov, q, viewInfo.VoVJobs[v], dt, currentUserId);
                        }
                    }
                    else
                    {
                        dt = queryService.SendQuery(connnameVov, querystring, viewInfo.VoVJobs[v], currentUserId);
                    }

                    if (viewInfo.ReplaceNumericNulls)
                    {
                        dt = queryService.ReplaceNumericNulls(dt, conID, viewInfo.ID);
                    }
                    DataTable sum = new DataTable("Summary");
                    expressions = new List<ExpressionModel>();
                    foreach (Expression t in viewInfo.VoVJobs[v].EmbededExpressions)
                    {
                        ExpressionModel exp = new ExpressionModel
                        {
                            ExpressionString = t.Exp,
                            ColumnName = t.Name,
                            DataType = t.DataType,
                            DetailExpression = t.DetailExpression,
                            SummaryExpression = t.SummaryExpression
                        };
                        expressions.Add(exp);
                    }

                    if (expressions.Count > 0)
                    {
                        LoggingExtension.LogApplication(logger,
                        "DataStoragesService | Applying Detail Expressions",
                        "Executions", null, currentUserId, conID, Path.GetFileNameWithoutExtension(viewInfo.VoVJobs[v].ViewName), 22);
                        expressionService.ApplyExpressionTo(dt, expressions);
                        expressionService.CleanExpressionTable(dt, viewInfo.VoVJobs[v]);
                    }

                    string expStatement = viewService.GetExpressionFilterStatement(viewInfo.VoVJobs[v], connnameVov, false);
                    if (expStatement.Contains("VDMEX"))
                    {
                        LoggingExtension.LogApplication(logger,
                        "DataStoragesService | Applying Expression Filter: " + expStatement,
                        "Executions", null, currentUserId, conID, Path.GetFileNameWithoutExtension(viewInfo.VoVJobs[v].ViewName), 23);
                        DataView dv = new DataView(dt)
                        {
                            RowFilter = expStatement
                        };
                        dt = dv.ToTable();
                        LoggingExtension.LogApplication(logger, $"{"DataStoragesService"} | Expression Filter Results: {dt.Rows.Count}", "Executions",
                        null, currentUserId, conID, viewInfo.ID, 96);
                    }
                    if (viewInfo.CSSorting)
                    {
                        string clientSideSort = viewService.GetClientSideSortStatement(viewInfo.VoVJobs[v]);
                        DataView dv = new DataView(dt)
                        {
                            Sort = clientSideSort,
                        };
                        dt = dv.ToTable();
                    }
                    // Only grouped jobs contribute here, through their summary tables. A job
                    // without grouped fields adds nothing to the DataSet.
                    if (viewInfo.VoVJobs[v].VDMCSGroupedFieldsName.Count > 0)
                    {
                        LoggingExtension.LogApplication(logger,
                        "DataStoragesService | Grouping Data",
                        "Executions", null, currentUserId, conID, Path.GetFileNameWithoutExtension(viewInfo.VoVJobs[v].ViewName), 24);
                        sum = groupService.GroupBy(dt, viewInfo.VoVJobs[v]);
                        if (expressions.Count > 0)
                        {
                            LoggingExtension.LogApplication(logger,
                            "DataStoragesService | Applying Summary Expressions",
                            "Executions", null, currentUserId, conID, Path.GetFileNameWithoutExtension(viewInfo.VoVJobs[v].ViewName), 25);
                            expressionService.ApplyExpressionTo(sum, expressions, false);
                        }
                        // Summary tables take the bare job name, or name_number for .VDM_ files,
                        // with no _Summary suffix.
                        if (viewInfo.VoVJobs[v].ViewName.ToUpper().Contains(".VDM_"))
                        {
                            int vdm = int.Parse(Path.GetExtension(viewInfo.VoVJobs[v].ViewName).Substring(5));
                            sum.TableName = Path.GetFileNameWithoutExtension(viewInfo.VoVJobs[v].ViewName).Replace(".", "_") + "_" + vdm;
                            sum.Namespace = Path.GetFileNameWithoutExtension(viewInfo.VoVJobs[v].ViewName).Replace(".", "_") + "_" + vdm;
                        }
                        else
                        {
                            sum.TableName = Path.GetFileNameWithoutExtension(viewInfo.VoVJobs[v].ViewName);
                            sum.Namespace = Path.GetFileNameWithoutExtension(viewInfo.VoVJobs[v].ViewName);
                        }

                        // Each column is prefixed with the table name without a separator, so
                        // column "Total" of table "Sales" becomes "SalesTotal". ProcessVoVDS
                        // receives these prefixed names.
                        foreach (DataColumn col in sum.Columns)
                        {
                            col.ColumnName = sum.TableName + col.ColumnName;
                        }
                        ds.Tables.Add(sum);
                    }
                }
                LoggingExtension.LogApplication(logger,
                    "DataStoragesService | Processing VoV Single Summary",
                    "Executions", null, currentUserId, conID, viewInfo.ID, 26);
                // ProcessVoVDS combines the job summaries into one table, and the view's own
                // embedded expressions are then applied to it.
                DataTable table = voVService.ProcessVoVDS(ds, viewInfo);
                expressions = new List<ExpressionModel>();
                foreach (Expression t in viewInfo.EmbededExpressions)
                {
                    ExpressionModel exp = new ExpressionModel
                    {
                        ExpressionString = t.Exp,
                        ColumnName = t.Name,
                        DataType = t.DataType,
                        DetailExpression = t.DetailExpression,
                        SummaryExpression = t.SummaryExpression
                    };
                    expressions.Add(exp);
                }

                if (expressions.Count > 0)
                {
                    expressionService.ApplyExpressionTo(table, expressions);
                    expressionService.CleanExpressionTable(table, viewInfo);
                }
                table.TableName = "Details";
                table.Namespace = "Details";
                // The result is one Details table plus an empty Summary table, so finished-report
                // binding finds both names.
                ds = new DataSet("VDMData");
                ds.Tables.Add(table);
                ds.Tables.Add(new DataTable("Summary"));
            }
            else
            {
                // A view on one connection is queried directly; a view that spans several
                // connections goes through MDS.
                List<string> connections = viewService.ReportConnections(viewInfo);
                DataTable dt = new DataTable("Results");
                if (connections.Count <= 1)
                {
                    string querystring = viewService.GetQuery(viewInfo, conName, true);
                    LoggingExtension.LogApplication(logger,
                    "DataStoragesService | Query Generated",
                    "Executions", null, currentUserId, conID, viewInfo.ID, 27);
                    if (viewInfo.MasterDeskList != null)
                    {
                        viewInfo.MasterDeskSearchStrings = viewService.GetMasterListQueries(querystring, viewInfo);
                        foreach (string q in viewInfo.MasterDeskSearchStrings)
                        {
                            dt = queryService.SendQuery(conName, q, viewInfo, dt, currentUserId);
                        }
                    }
                    else
                    {
                        // Query text containing the multi-query splitter or either execute marker
                        // leaves through an early return. That return skips expressions, filters,
                        // sorting and grouping.
                        if (querystring.Contains(viewInfo.MultiQuerySplitter) || querystring.Contains("DatasentExecuteReturn") || querystring.Contains("DatasentExecuteInitial"))
                        {
                            if (querystring.Contains("DatasentExecuteReturn") || querystring.Contains("DatasentExecuteInitial"))
                            {
                                // The marker path hands the whole query text to DatasentSendQuery
                                // and returns its DataSet unchanged.
                                ds = queryService.DatasentSendQuery(conName, querystring, viewInfo, viewInfo.MultiQuerySplitter);
                                return ds;
                            }
                            else
                            {
                                // Each part becomes its own table. A part containing the name
                                // splitter supplies both query and table name. Otherwise the name
                                // is "Results" plus a counter that advances on every part, so
                                // three parts where only the second is named "Orders" give
                                // Results1, Orders, Results3.
                                string[] queriesArray = querystring.Split(viewInfo.MultiQuerySplitter, StringSplitOptions.None);
                                int unnamedtables = 1;
                                foreach (string qtemp in queriesArray)
                                {

                                    string q1 = "";
                                    string tablename = "";
                                    if (qtemp.Contains(viewInfo.MultiQueryNameSplitter))
                                    {
                                        string[] detail = qtemp.Split(viewInfo.MultiQueryNameSplitter);
                                        q1 = detail[0].Trim();
                                        tablename = detail[1].Trim();
                                        //clean up any comments in table name
                                        if (tablename.Contains("--"))
                                        {
                                            // Anything after -- or // in the name is dropped, so
                                            // "Orders -- main" becomes "Orders".
                                            tablename = tablename.Substring(0, tablename.IndexOf("--")).Trim();
                                        }
                                        if (tablename.Contains("//"))
                                        {
                                            tablename = tablename.Substring(0, tablename.IndexOf("//")).Trim();
                                        }
                                    }
                                    else
                                    {
                                        q1 = qtemp.Trim();
                                        tablename = "Results" + unnamedtables;
                                    }
                                    dt = new DataTable(tablename);
                                    // The name is set again after SendQuery, so the returned table
                                    // carries it whether or not SendQuery kept the one it was
                                    // given.
                                    dt = queryService.SendQuery(conName, q1, viewInfo, dt, currentUserId);
                                    dt.TableName = tablename;
                                    if (viewInfo.ReplaceNumericNulls)
                                    {
                                        dt = queryService.ReplaceNumericNulls(dt, conID, viewInfo.ID);
                                    }
                                    ds.Tables.Add(dt);
                                    unnamedtables += 1;
                                }
                            }
                            return ds;
                        }

                        dt = queryService.SendQuery(conName, querystring, viewInfo, currentUserId);
                    }
                }
                else
                {
                    LoggingExtension.LogApplication(logger,
                    "DataStoragesService | MDS Detected",
                    "Executions", null, currentUserId, conID, viewInfo.ID, 28);
                    // MDS branch: each connection's results are fetched separately into newds.
                    DataSet newds = new DataSet();
                    // Each connection's result table is named after the connection before MDS
                    // combines them.
                    foreach (string c in connections)
                    {
                        string querystring = viewService.GetQuery(viewInfo, c, true);
                        LoggingExtension.LogApplication(logger,
                        "DataStoragesService | Query Generated",
                        "Executions", null, currentUserId, conID, viewInfo.ID, 29);
                        if (viewInfo.MasterDeskList != null)
                        {
                            viewInfo.MasterDeskSearchStrings = viewService.GetMasterListQueries(querystring, viewInfo);
                            var masterdt = new DataTable(c);
                            foreach (string q in viewInfo.MasterDeskSearchStrings)
                            {
                                masterdt = queryService.SendQuery(c, q, viewInfo, masterdt, currentUserId);
                            }
                            masterdt.TableName = c;
                            newds.Tables.Add(masterdt);
                        }
                        else
                        {
                            var tempdt = queryService.SendQuery(c, querystring, viewInfo, currentUserId);
                            tempdt.TableName = c;
                            newds.Tables.Add(tempdt);
                        }
                    }

                    // MDS combines the tables through the application's own database, chosen by
                    // the DatabaseType setting: MYSQL, ORACLE, or SQL Server for any other value.
                    string connstring = configuration.GetConnectionString("DefaultConnection");
                    string dbtype = configuration.GetSection("DatabaseType").Value;
                    if (dbtype == "MYSQL")
                    {

                        using MySqlConnection reportConnection = new MySqlConnection();
                        // When EncryptedConnection is true, the stored connection string is
                        // decrypted with a key built by joining two Registration settings. A
                        // missing setting reads as false.
                        if (Convert.ToBoolean(configuration.GetSection("EncryptedConnection").Value))
                        {
                            connstring = encryptionService.Decrypt(connstring, (configuration.GetSection("Registration").GetSection("CompanyID").Value + configuration.GetSection("Registration").GetSection("LicenseKey").Value));

                        }
                        else
                        {
                            connstring = configuration.GetConnectionString("DefaultConnection");
                        }
                        reportConnection.ConnectionString = connstring;
                        LoggingExtension.LogApplication(logger,
                        "DataStoragesService | Processing MDS",
                        "Executions", null, currentUserId, conID, viewInfo.ID, 30);
                        // The connection is only created and given its string here. The using
                        // declaration disposes it when this block ends, after ProcessMDS returns.
                        dt = mdsService.ProcessMDS(newds, reportConnection, viewInfo);
                    }
                    else if (dbtype == "ORACLE")
                    {
                        using OracleConnection reportConnection = new OracleConnection();
                        if (Convert.ToBoolean(configuration.GetSection("EncryptedConnection").Value))
                        {
                            connstring = encryptionService.Decrypt(connstring, (configuration.GetSection("Registration").GetSection("CompanyID").Value + configuration.GetSection("Registration").GetSection("LicenseKey").Value));

                        }
                        else
                        {
                            connstring = configuration.GetConnectionString("DefaultConnection");
                        }
                        reportConnection.ConnectionString = connstring;
                        LoggingExtension.LogApplication(logger,
                          "DataStoragesService | Processing MDS",
                          "Executions", null, currentUserId, conID, viewInfo.ID, 30);
                        dt = mdsService.ProcessMDS(newds, reportConnection, viewInfo);
                    }
                    else //if eithier mssql/ODBC
                    {
                        using SqlConnection reportConnection = new SqlConnection();
                        if (Convert.ToBoolean(configuration.GetSection("EncryptedConnection").Value))
                        {
                            connstring = encryptionService.Decrypt(connstring, (configuration.GetSection("Registration").GetSection("CompanyID").Value + configuration.GetSection("Registration").GetSection("LicenseKey").Value));

                        }
                        else
                        {
                            connstring = configuration.GetConnectionString("DefaultConnection");
                        }
                        reportConnection.ConnectionString = connstring;
                        LoggingExtension.LogApplication(logger,
                        "DataStoragesService | Processing MDS",
                        "Executions", null, currentUserId, conID, viewInfo.ID, 30);
                        dt = mdsService.ProcessMDS(newds, reportConnection, viewInfo);
                    }
                }

                // From here on, single-connection and MDS results are handled the same way.
                if (viewInfo.ReplaceNumericNulls)
                {
                    dt = queryService.ReplaceNumericNulls(dt, conID, viewInfo.ID);
                }
                DataTable sum = new DataTable("Summary");
                var expressions = new List<ExpressionModel>();
                foreach (Expression t in viewInfo.EmbededExpressions)
                {
                    var exp = new ExpressionModel
                    {
                        ExpressionString = t.Exp,
                        ColumnName = t.Name,
                        DataType = t.DataType,
                        DetailExpression = t.DetailExpression,
                        SummaryExpression = t.SummaryExpression
                    };
                    expressions.Add(exp);
                }

                if (expressions.Count > 0)
                {
                    LoggingExtension.LogApplication(logger,
                    "DataStoragesService | Applying Detail Expressions",
                    "Executions", null, currentUserId, conID, viewInfo.ID, 31);
                    expressionService.ApplyExpressionTo(dt, expressions);
                    expressionService.CleanExpressionTable(dt, viewInfo);
                }
                // Renamed before filtering and sorting. DataView.ToTable keeps the source table's
                // name, so the table is still called Details when it is added.
                dt.TableName = "Details";
                string expStatement = viewService.GetExpressionFilterStatement(viewInfo, conName, false);
                if (expStatement.Contains("VDMEX"))
                {
                    LoggingExtension.LogApplication(logger,
                    "DataStoragesService | Applying Expression Filter: " + expStatement,
                    "Executions", null, currentUserId, conID, viewInfo.ID, 32);
                    DataView dv = new DataView(dt)
                    {
                        RowFilter = expStatement
                    };
                    dt = dv.ToTable();
                    LoggingExtension.LogApplication(logger, $"{"DataStoragesService"} | Expression Filter Results: {dt.Rows.Count}", "Executions",
                    null, currentUserId, conID, viewInfo.ID, 95);
                }
                if (viewInfo.CSSorting)
                {
                    string clientSideSort = viewService.GetClientSideSortStatement(viewInfo);
                    DataView dv = new DataView(dt)
                    {
                        Sort = clientSideSort,
                    };
                    dt = dv.ToTable();
                }
                // Without grouped fields, Summary stays an empty table, so both names are present
                // on this path.
                if (viewInfo.VDMCSGroupedFieldsName.Count > 0)
                {
                    LoggingExtension.LogApplication(logger,
                    "DataStoragesService | Grouping Data",
                    "Executions", null, currentUserId, conID, viewInfo.ID, 33);
                    sum = groupService.GroupBy(dt, viewInfo);
                    if (expressions.Count > 0)
                    {
                        expressionService.ApplyExpressionTo(sum, expressions, false);
                    }
                }
                sum.TableName = "Summary";
                ds.Tables.Add(dt);
                ds.Tables.Add(sum);
            }
            return ds;
        }

        /// <summary>
        /// Deletes a requested report
        /// </summary>
        /// <param name="id">the id of the report to delete</param>
        /// <param name="userId">the id of current user as passed from browser, dbcontext does;t need to include User table for join, and since we are using a Guid for ids, no duplicate text probability</param>
        public void DeleteStorage(string id, string userId)
        {
            // A missing id or user id returns quietly instead of throwing.
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(userId))
            {
                return;
            }

            IdentityUser user = userManager.FindByIdAsync(userId).GetAwaiter().GetResult();
            // Admins can delete any row; other users can delete only rows they own.
            bool isAdmin = userManager.IsInRoleAsync(user, "Admin").GetAwaiter().GetResult();
            DataStorage dataStorage = dbContext.DataStorages.FirstOrDefault(s => s.Id == id && (isAdmin || s.UserId == userId));
            if (dataStorage != null)
            {
                dbContext.Remove(dataStorage);
                dbContext.SaveChanges();
                // The cached decoded entry is cleared after the delete commits.
                completedReportDataSetCache.RemoveStorage(id);
            }

            // Admins and RoleAdmin users get a second lookup by Id alone. For an admin, the first
            // pass has already removed the row, so this mainly lets a RoleAdmin delete rows they
            // do not own.
            if (isAdmin || userManager.IsInRoleAsync(user, "RoleAdmin").GetAwaiter().GetResult())
            {
                dataStorage = dbContext.DataStorages.Include(r => r.Role).FirstOrDefault(s => s.Id == id);
                if (dataStorage != null)
                {
                    dbContext.Remove(dataStorage);
                    dbContext.SaveChanges();
                    completedReportDataSetCache.RemoveStorage(id);
                }
            }
        }

        /// <summary>
        /// Determines if user is in the selected role
        /// </summary>
        /// <param name="storageId">the id of the saved report to verify</param>
        /// <param name="roleId">the role id of the user verifying</param>
        /// <param name="userId">the user id of the user verifying</param>
        public Result ValidateUserAccess(string storageId, string roleId, string userId)
        {
            try
            {
                if (string.IsNullOrEmpty(storageId))
                {
                    throw new ArgumentNullException("storageId", "StorageId is missing");
                }

                if (string.IsNullOrEmpty(userId))
                {
                    throw new ArgumentNullException("userId", "UserId is missing");
                }
                IdentityUser user = userManager.FindByIdAsync(userId).GetAwaiter().GetResult();
                if (user == null)
                {
                    throw new ArgumentNullException("userId", "User is missing");
                }

                if (userManager.IsInRoleAsync(user, "Admin").GetAwaiter().GetResult())
                {
                    //If role is admin, always has access
                    return Result.Success();
                }
                // When a role id is given, the user must belong to that role by name. If not,
                // Failure is returned without checking the row.
                if (!string.IsNullOrEmpty(roleId))
                {

                    IdentityRole role = roleManager.FindByIdAsync(roleId).GetAwaiter().GetResult();
                    if (!userManager.IsInRoleAsync(user, role.Name).GetAwaiter().GetResult())
                    {
                        return Result.Failure("User is not in Role");
                    }
                }
                // Access is granted when the row belongs to the given role or to the user. A null
                // roleId can match only through ownership, because RoleId must be non-null to
                // match.
                DataStorage dataStorage = dbContext.DataStorages.FirstOrDefault(s => s.Id == storageId && ((s.RoleId != null && s.RoleId == roleId) || (s.UserId != null && s.UserId == userId)));
                if (dataStorage != null)
                {
                    return Result.Success();
                }
                else
                {
                    return Result.Failure("Storage is not available");
                }
            }

            catch (Exception ex)
            {
                LoggingExtension.LogApplication(logger,
                        "Error: " + ex.Message,
                        "Executions", null, userId, 0, null, 43);
                // Every exception, including those from the argument checks above, becomes a
                // logged Failure carrying its message, so callers never see it thrown.
                return Result.Failure(ex.Message);
            }
        }

        /// <summary>
        /// Deletes all reports that are older than the expiration time
        /// </summary>
        public void DeleteExpired()
        {
            // Only rows whose assignment has an Expiration value, in days, are considered.
            var storages = dbContext.DataStorages.Include(r => r.ViewRoles).Where(r => r.ViewRoles != null && r.ViewRoles.Expiration.HasValue).ToList();
            if (storages.Any())
            {
                foreach (var storage in storages)
                {
                    var creationDate = storage.CreationDate;
                    // A row expires once CreationDate plus Expiration days is not in the future.
                    // Created 10 days ago with Expiration 7, it is removed; with Expiration 14, it
                    // stays four more days.
                    if (creationDate.AddDays(storage.ViewRoles.Expiration.Value) <= DateTime.Now)
                    {
                        LoggingExtension.LogApplication(logger,
                        "DataStoragesService  | Deleting expired report " + storage.Id + ".",
                       "Executions", null, currentUserId, 0, null, 63);

                        dbContext.Remove(storage);
                        completedReportDataSetCache.RemoveStorage(storage.Id);
                    }
                }
                // All removals are committed in one SaveChanges after the loop. Cache entries are
                // cleared while the rows are being marked.
                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Deletes reports older than the passed in days
        /// </summary>
        /// <param name="days">the number of days to prune</param>
        public void DeleteInMemoryReportsAfterInactivity(int days)
        {
            // Deletes InMemory rows whose LastUsed is more than the given number of days ago; with
            // days 30, the cutoff is now minus 30 days. Rows with a null LastUsed are never
            // removed here, and SaveToMemory refreshes LastUsed whenever it reuses a row.
            var storages = dbContext.DataStorages.Where(r => r.ReportType == "InMemory" && r.LastUsed != null && r.LastUsed < DateTime.Now.AddDays(days * -1)).ToList();
            if (storages.Any())
            {
                dbContext.RemoveRange(storages);
                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Updates a requested file to be downloaded
        /// </summary>
        /// <param name="id">the id of the saved report to update</param>
        /// <param name="userId">the id of current user as passed from browser, dbcontext does;t need to include User table for join, and since we are using a Guid for ids, no duplicate text probability</param>
        public void UpdateForDownload(string id, IEnumerable<Parameter> paramtersValues, string userId)
        {
            // The row must exist and must have an ExportFileType, which marks it as a download
            // row.
            DataStorage dataStorage = dbContext.DataStorages.Include(d => d.Data).Include(d => d.Report).FirstOrDefault(a => a.Id == id);
            if (dataStorage == null)
            {
                throw new ArgumentNullException(nameof(dataStorage.ExportFileType));
            }

            if (string.IsNullOrEmpty(dataStorage.ExportFileType))
            {
                throw new ArgumentNullException(nameof(dataStorage.ExportFileType));
            }

            // Revalidates with the row's own report, assignment and role, so the assignment's role
            // must still match the role the row was saved for.
            ValidateReportBeforeSave(dataStorage.Report.Name, dataStorage.ViewRolesId.ToString(), paramtersValues, userId, dataStorage.RoleId, out var assignment, out var user);

            using (MemoryStream dataStream = new MemoryStream())
            {
                using (MemoryStream fileStream = new MemoryStream())
                {
                    using (MemoryStream paramsStream = new MemoryStream())
                    {
                        ViewInfo viewInfo = viewService.GetView(dataStorage.Report.Name, userId);
                        viewInfo.Parameters = paramtersValues.ToList();
                        assignment.ConnectionProfile =
                            dbContext.ConnectionProfiles.FirstOrDefault(a =>
                                a.ConnectionProfileId == assignment.ConnectionProfileId);
                        // No user id is passed, so GetDataSet logs and queries under currentUserId
                        // as it currently stands.
                        DataSet ds = GetDataSet(viewInfo, assignment.ConnectionProfile.ProfileName,
                            assignment.ConnectionProfileId);
                        ds.WriteXml(dataStream, XmlWriteMode.WriteSchema);

                        //initialize the report
                        string layoutString = "";
                        foreach (var item in viewInfo.FinishedReport)
                        {
                            layoutString += item?.ToString();
                        }
                        byte[] byteArray = Encoding.UTF8.GetBytes(layoutString);
                        MemoryStream reportStream = new MemoryStream();
                        reportStream.Write(byteArray, 0, byteArray.Length);
                        reportStream.Position = 0;
                        XtraReport report = new XtraReport();
                        DevExpress.Utils.DeserializationSettings.InvokeTrusted(() =>
                        {
                            report.LoadLayoutFromXml(reportStream);
                        });

                        foreach (var param in paramtersValues)
                        {
                            for (int i = 0; i < viewInfo.Parameters.Count; i++)
                            {
                                if (param.Name == viewInfo.Parameters[i].Name)
                                {
                                    viewInfo.Parameters[i].Value = param.QueryValue;
                                    break;
                                }
                            }

                        }

                        switch (viewInfo.FinishedReportDatatable)
                        {
                            case "Details":
                                ds.Tables.Remove("Summary");
                                break;
                            case "Summary":
                                ds.Tables.Remove("Details");
                                break;

                        }

                        // Unlike in SaveForDownload, a binding error here propagates to the
                        // caller.
                        report = bindFRService.BindReport(report, ds, viewInfo);
                        //generates the report to the required file format
                        CreateReportFileStream(dataStorage.ExportFileType, fileStream, report,
                            Path.GetFileNameWithoutExtension(viewInfo.ViewName), userId);

                        // Uses the same encrypt-then-compress packing as SaveForDownload, so
                        // GetFileForDownload can read the result. The Parameters blob stays as
                        // first saved.
                        var encryptedResultsOstream = encryptionServiceCBC.Encrypt(fileStream, dataStorage.Id,
                            EncryptionPurpose.ReportData);
                        var encryptedResultsOstreamCompresed = streamZipService.Compress(encryptedResultsOstream);
                        // Resets the expiration clock and assigns the row to the validated user.
                        dataStorage.CreationDate = DateTime.Now;
                        dataStorage.UserId = (user != null) ? user.Id : null;
                        dataStorage.Data.Output = encryptedResultsOstreamCompresed.ToArray();
                        dbContext.SaveChanges();
                        completedReportDataSetCache.RemoveStorage(dataStorage.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the paramters list as a string for the Stamp Hash creation.
        /// </summary>
        private string GetParamtersString(IEnumerable<Parameter> paramters, string assignmentId, string connectionProfileId)
        {
            // Null or empty parameters still produce the assignment and profile prefix, for
            // example "7|3|".
            if (paramters == null || !paramters.Any())
            {
                return $"{assignmentId}|{connectionProfileId}|";
            }
            string paramtersString = $"{assignmentId}|{connectionProfileId}|";

            // Parameters are appended in the given order with no separator between them, so the
            // same values in a different order give a different hash.
            paramters.ToList().ForEach(p =>
            {
                paramtersString += p.ToString(forHash: true);
            });

            return paramtersString;

        }

        /// <summary>
        /// Returns the user define values used in the report as a string for the Stamp Hash creation.
        /// </summary>
        private string GetReportUDFS(string reportName, string connectionName)
        {
            var udfsString = "";
            //Create the list of udfs passed for this instance
            var allDefinedFields = definedFieldService.GetAll(currentUserId);
            var vdmDefinedFields = new List<VDMDefinedField>();
            // A defined field counts only when it has a QueryIdentifier and at least one user
            // value, and only its first value is used. A null result from GetAll is treated as an
            // empty list.
            foreach (var defined in allDefinedFields ?? Enumerable.Empty<DefinedField>())
            {
                if (!string.IsNullOrEmpty(defined.QueryIdentifier))
                {//if it has an identifier        
                    if (defined.UserDefinedFields?.Count > 0)//and has a user prased values
                    {
                        VDMDefinedField vdmDefinedField = new VDMDefinedField
                        {
                            QueryValue = defined.QueryIdentifier,
                            Value = defined.UserDefinedFields.FirstOrDefault().Value
                        };
                        vdmDefinedFields.Add(vdmDefinedField);
                    }
                }
            }
            if (!vdmDefinedFields.Any())
            {
                //no udfs means there is nothing to return
                return udfsString;
            }
            //finally we need to get the query for this specific report instance
            var viewInfo = viewService.GetView(reportName, currentUserId);
            // Without a view or a query text, no field can be matched, so the string stays empty.
            if (viewInfo == null)
            {
                return udfsString;
            }
            // The query text is generated with its last argument false, whereas running the report
            // passes true.
            string querystring = viewService.GetQuery(viewInfo, connectionName, false);
            if (string.IsNullOrEmpty(querystring))
            {
                return udfsString;
            }


            foreach (var udf in vdmDefinedFields)
            {
                // A field's value is included only when its identifier appears in the query text.
                // Each value ends with "|", so if fields with values A and B are both used, the
                // result is "A|B|".
                if (!string.IsNullOrEmpty(udf.QueryValue) && querystring.Contains(udf.QueryValue))
                {
                    udfsString += udf.Value + "|";
                }
            }


            return udfsString;



        }

    }
}
