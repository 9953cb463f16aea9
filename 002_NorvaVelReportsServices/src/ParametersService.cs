/*
 * Resolves report parameters and the values of dynamic-query parameters. GetParameters and
 * GetParametersEnabled return a report's parameter list from the memory cache or from the view
 * service. GetParametersEnabled returns that list only when at least one parameter qualifies,
 * which can mean running a parameter's enabling SQL through EnabledByExpression.
 * ResolveDynamicQueryConnection decides which connection profile a dynamic query runs on, and
 * GetDynamicQueryParameters runs such a query and turns each row into a ParameterValue.
 * EnabledByExpression and GetDynamicQueryParameters both substitute reserved words into the SQL
 * first, using the user id captured once in the constructor.
 */
using AutoMapper;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Views;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Database.Entities;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;

using Microsoft.Extensions.Logging;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Claims;

using System.Text.RegularExpressions;
using System.Threading.Tasks;


namespace NorvaVel.Reports.Services
{
    public class ParametersService : IParametersService
    {
        private readonly IView viewService;

        private readonly WebReportsDatabaseContext dbContext;

        private readonly IQueryService queryService;
        private readonly IConnectionProfileService connectionProfileService;

        private readonly ILogger<ParametersService> logger;

        private readonly IMemoryCache cache;

        private readonly UserManager<IdentityUser> userManager;

        private readonly RoleManager<IdentityRole> roleManager;

        private readonly IHttpContextAccessor httpContext;

        /// <summary>
        /// Id of the signed-in user, read once when the service is built; null when there is no
        /// HTTP context, user or NameIdentifier claim.
        /// </summary>
        private string currentUserId;

        public ParametersService(WebReportsDatabaseContext dbContext, IView viewService, IQueryService queryService, IConnectionProfileService connectionProfileService, IMemoryCache cache, UserManager<IdentityUser> userManager, RoleManager<IdentityRole> roleManager, IHttpContextAccessor httpContext, ILogger<ParametersService> logger)
        {
            this.viewService = viewService;
            this.dbContext = dbContext;
            this.httpContext = httpContext;
            this.queryService = queryService;
            this.connectionProfileService = connectionProfileService;
            this.logger = logger;
            this.cache = cache;
            this.userManager = userManager;
            this.roleManager = roleManager;
            // Each null-conditional step means a missing HttpContext or User leaves the id null
            // rather than throwing.
            this.currentUserId = httpContext?.HttpContext?.User?.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
        }
        public async Task<IEnumerable<Parameter>> GetParameters(string reportName, string conID = "")
        {
            var cacheKey = "PARAMTERS_" + reportName;

            // A cache hit under this key skips the view lookup entirely and is returned as it is.
            var cacheEntry = cache.Get<List<Parameter>>(cacheKey);
            if (cacheEntry == null)
            {
                // Key not in cache, so get data.
                var data = await Task.Run(() => {
                    // An empty conID asks for the view with noSchema false; any other value, such
                    // as "7", passes noSchema true along with that id.
                    var noSchema = true;
                    if (conID == "") { noSchema = false; }
                    return viewService.GetView(reportName,  null, noSchema, conID).Parameters;

                }).ConfigureAwait(false);

                // A view with no parameter list gives null to the caller rather than an empty
                // sequence.
                if (data == null)
                {
                    return null;
                }

                return data;
            }

            return cacheEntry; ;
        }

        /// <summary>
        /// Runs a parameter's EnabledByExpression SQL on the connection whose id string equals
        /// conID and reads the first cell as a flag. Every failure, including an unknown conID,
        /// falls through to the outer catch and yields true, so a broken expression leaves the
        /// parameter enabled.
        /// </summary>
        private bool EnabledByExpression(Parameter parameter, string conID)
        {
            try
            {
                var connections = dbContext.ConnectionProfiles.FirstOrDefault(a => a.ConnectionProfileId.ToString() == conID);

                var sql = parameter.EnabledByExpression;
                var connection = connections ?? throw new ArgumentNullException("connection");

                try
                {
                    ReservedWords reservedWords = new ReservedWords(httpContext?.HttpContext?.Request.Scheme + "://" + httpContext?.HttpContext?.Request.Host, connection.ProfileName);

                    // Each reserved-word pattern is replaced at its first match, and the while
                    // loop keeps replacing until the pattern no longer matches anywhere in the
                    // SQL.
                    for (var i = 0; i <= reservedWords.ReservedWordsList.Count - 1; i++)
                    {
                        var match = Regex.Match(sql, reservedWords.ReservedWordsList[i], RegexOptions.IgnoreCase);

                        if (match.Success) { sql = ReservedWords.NonRangeReservedWords(reservedWords.ReservedWordsList[i], match.Value, new Parameter(), sql, false, "", currentUserId, userManager, roleManager); }

                        while (Regex.Match(sql, reservedWords.ReservedWordsList[i], RegexOptions.IgnoreCase) != Match.Empty)
                        {
                            match = Regex.Match(sql, reservedWords.ReservedWordsList[i], RegexOptions.IgnoreCase);
                            if (match.Success) { sql = ReservedWords.NonRangeReservedWords(reservedWords.ReservedWordsList[i], match.Value, new Parameter(), sql, false, "", currentUserId, userManager, roleManager); }
                        }
                    }
                }
                catch (Exception) { }

                DataTable result = queryService.SendQuery(connection.ProfileName, sql);
                DataTable masterDataTable = new DataTable();

                // The new table has no columns, so this branch always runs and the table becomes a
                // copy of the query result.
                if (masterDataTable.Columns.Count == 0)
                {
                    masterDataTable = result.Copy();
                }

                if (masterDataTable.Rows.Count > 0)
                {
                    // A numeric first cell counts as enabled when non-zero, so "0" gives false and
                    // "2.5" gives true. Any other text goes to Convert.ToBoolean, so "False" gives
                    // false, and text it cannot parse throws and lands in the catch, which returns
                    // true.
                    var enabledValue = masterDataTable.Rows[0][0].ToString().Trim();
                    if (decimal.TryParse(enabledValue, out var numericValue)) { return numericValue != 0; }
                    return System.Convert.ToBoolean(enabledValue);
                }

                // A result with no rows leaves the parameter enabled.
                return true;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Returns the whole, unfiltered parameter list once any single parameter qualifies,
        /// otherwise null. A parameter qualifies when it is enabled and one of three things holds:
        /// its EnabledByExpression evaluates true, its ByParameter names an enabled parameter, or
        /// it has neither set.
        /// </summary>
        public async Task<IEnumerable<Parameter>> GetParametersEnabled(string reportName, string conID = "")
        {
            var cacheKey = "PARAMTERS_" + reportName;

            var cacheEntry = cache.Get<List<Parameter>>(cacheKey);
            if (cacheEntry == null)
            {
                // Key not in cache, so get data.
                var data = await Task.Run(() => {

                    bool noSchema = true;
                    if (conID == "")
                    {
                        noSchema = false;
                    }
                    ViewInfo viewInfo = viewService.GetView(reportName, null, noSchema, conID);

                    foreach (var parameter in viewInfo.Parameters)
                    {
                        if (parameter.Enabled)
                        {
                            // When an expression is present it decides alone: false moves on to
                            // the next parameter, and true returns at once without looking at
                            // ByParameter.
                            if (!string.IsNullOrEmpty(parameter.EnabledByExpression))
                            {
                                if (!EnabledByExpression(parameter, conID))
                                {
                                    continue;
                                }
                                else
                                {
                                    return viewInfo.Parameters;
                                }
                            }

                            if (!string.IsNullOrEmpty(parameter.ByParameter))
                            {
                                foreach (var param in viewInfo.Parameters)
                                {
                                    // Names are compared after stripping "?", so a ByParameter of
                                    // "Region" matches a parameter named "?Region".
                                    if (param.Name.Replace("?", "") == parameter.ByParameter)
                                    {
                                        if (param.Enabled)
                                        {
                                            return viewInfo.Parameters;
                                        }
                                    }
                                };
                                // The parent named by ByParameter is missing or disabled, so this
                                // parameter does not qualify.
                                continue;
                            }

                            return viewInfo.Parameters;
                        }
                        else { continue; }
                    };
                    // No parameter qualified, for example when A is disabled and B's ByParameter
                    // points at A.
                    return null;

                }).ConfigureAwait(false);

                if (data == null)
                {
                    return null;
                }

                return data;
            }

            return cacheEntry; ;
        }

        public DynamicQueryConnectionResolution ResolveDynamicQueryConnection(string connectionId, string dynamicQuery)
        {
            // All profiles are loaded once without change tracking, and both the default and the
            // marked profile are looked up in this in-memory list.
            var connections = dbContext.ConnectionProfiles.AsNoTracking().ToList();
            // connectionId is tried first as a profile id and then as a case-insensitive profile
            // name.
            var defaultConnection = connections.FirstOrDefault(a => a.ConnectionProfileId.ToString() == connectionId)
                ?? connections.FirstOrDefault(a => string.Equals(a.ProfileName, connectionId, StringComparison.OrdinalIgnoreCase));

            if (defaultConnection == null)
            {
                // This throw comes before the try block, so an unknown default connection reaches
                // the caller instead of falling back.
                throw new ArgumentNullException("connection");
            }

            var marker = DynamicQueryConnectionMarker.Parse(dynamicQuery);
            // This default result is what the catch returns: the current report connection with
            // the query from the marker parse, flagged UsedFallback whenever a marker was present.
            var result = new DynamicQueryConnectionResolution
            {
                ConnectionId = defaultConnection.ConnectionProfileId.ToString(),
                ConnectionProfileName = defaultConnection.ProfileName,
                Query = marker.Query,
                HasConnectionMarker = marker.HasConnectionProfile,
                UsedFallback = marker.HasConnectionProfile
            };

            if (!marker.HasConnectionProfile)
            {
                // Without a marker the query goes back exactly as given and no fallback is
                // reported.
                result.Query = dynamicQuery;
                result.UsedFallback = false;
                return result;
            }

            try
            {
                if (string.IsNullOrWhiteSpace(marker.ConnectionProfile))
                {
                    throw new InvalidOperationException("Dynamic Query has an empty connection profile marker.");
                }

                var markedConnection = connections.FirstOrDefault(a =>
                    string.Equals(a.ProfileName, marker.ConnectionProfile, StringComparison.OrdinalIgnoreCase));

                if (markedConnection == null)
                {
                    throw new InvalidOperationException("Dynamic Query references a connection profile that does not exist: " + marker.ConnectionProfile);
                }

                // The marked profile must be granted to the user through a ConnectionProfilesRoles
                // row only when it differs from the report's own connection; naming the same
                // profile needs no check.
                if (markedConnection.ConnectionProfileId != defaultConnection.ConnectionProfileId)
                {
                    if (string.IsNullOrWhiteSpace(currentUserId) || !dbContext.ConnectionProfilesRoles.Any(a =>
                        a.UserId == currentUserId &&
                        a.ConnectionProfileId == markedConnection.ConnectionProfileId))
                    {
                        throw new InvalidOperationException("Dynamic Query cannot use connection profile " + markedConnection.ProfileName + " because the current user does not have access to it.");
                    }
                }

                var resolvedConnection = connectionProfileService.GetConnectionProfile(markedConnection.ProfileName);
                if (resolvedConnection == null)
                {
                    throw new InvalidOperationException("Dynamic Query could not resolve connection profile: " + markedConnection.ProfileName);
                }

                // Only the listed connection types are opened as a test, and the check must return
                // "Success", compared without regard to case.
                if (SupportsConnectionVerification(resolvedConnection.ConnectionType))
                {
                    var connectionCheck = queryService.CheckConnection(markedConnection.ProfileName);
                    if (!string.Equals(connectionCheck, "Success", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("Dynamic Query could not open connection profile " + markedConnection.ProfileName + ": " + connectionCheck);
                    }
                }

                return new DynamicQueryConnectionResolution
                {
                    ConnectionId = markedConnection.ConnectionProfileId.ToString(),
                    ConnectionProfileName = markedConnection.ProfileName,
                    Query = marker.Query,
                    HasConnectionMarker = true,
                    UsedFallback = false
                };
            }
            catch (Exception Ex)
            {
                LoggingExtension.LogApplication(logger, "ParametersService | Dynamic Query connection marker could not be resolved; using the current report connection. " + Ex.Message, "Executions", "Warning", currentUserId, defaultConnection.ConnectionProfileId, null, 68);
                return result;
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "sql client" would not be verified.
        /// </summary>
        private static bool SupportsConnectionVerification(string connectionType)
        {
            switch (connectionType)
            {
                case "SQL Client":
                case "Oracle":
                case "InterSystems IRIS":
                case "InterSystems Caché":
                case "Rocket U2":
                case "Snowflake":
                case "Select Platform":
                case "Standard ODBC":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Runs a dynamic query on the profile whose id string equals connectionId and maps each
        /// row to a ParameterValue. Column 0 becomes the value and column 1, when present, the
        /// description. Unlike ResolveDynamicQueryConnection, the connection is found by id only,
        /// not by name.
        /// </summary>
        public IEnumerable<ParameterValue> GetDynamicQueryParameters(string connectionId, string dynamicQuery, bool redactQuery = false, string parameterName = null)
        {
            if (string.IsNullOrEmpty(dynamicQuery))
            {
                throw new ArgumentException("dynamicQuery", "Missing dynamicQuery");
            }

            var connections = dbContext.ConnectionProfiles.FirstOrDefault(a => a.ConnectionProfileId.ToString() == connectionId);

            var connection = connections ?? throw new ArgumentNullException("connection");

            try
            {
                ReservedWords reservedWords = new ReservedWords(httpContext?.HttpContext?.Request.Scheme + "://" + httpContext?.HttpContext?.Request.Host, connection.ProfileName);

                for (var i = 0; i <= reservedWords.ReservedWordsList.Count - 1; i++)
                {
                    var match = Regex.Match(dynamicQuery, reservedWords.ReservedWordsList[i], RegexOptions.IgnoreCase);

                    // Reserved words are expanded in the same way as in EnabledByExpression,
                    // before the query is sent.
                    if (match.Success) { dynamicQuery = ReservedWords.NonRangeReservedWords(reservedWords.ReservedWordsList[i], match.Value, new Parameter(), dynamicQuery, false, "", currentUserId, userManager, roleManager); }

                    while (Regex.Match(dynamicQuery, reservedWords.ReservedWordsList[i], RegexOptions.IgnoreCase) != Match.Empty)
                    {
                        match = Regex.Match(dynamicQuery, reservedWords.ReservedWordsList[i], RegexOptions.IgnoreCase);
                        if (match.Success) { dynamicQuery = ReservedWords.NonRangeReservedWords(reservedWords.ReservedWordsList[i], match.Value, new Parameter(), dynamicQuery, false, "", currentUserId, userManager, roleManager); }
                    }
                }
            }
            catch (Exception) { }

            // parameterName goes only into the description passed to SendQuery; redactQuery is
            // handed through unchanged.
            var result = queryService.SendQuery(connection.ProfileName, dynamicQuery, redactQuery, null, "Dynamic query for the parameter: " + parameterName + " ");

            result = DynamicParameterQueryMetadata.PrepareValues(result, dynamicQuery);

            var colsCProfileParameter = result.Columns.Count;
            var rowsCProfileParameter = result.Rows.Count;
            // The captions come from the query's metadata for columns 0 and 1, with "Value" and
            // "Description" as the defaults.
            var valueColumnName = DynamicParameterQueryMetadata.GetColumnCaption(dynamicQuery, result, 0, "Value");
            var descriptionColumnName = DynamicParameterQueryMetadata.GetColumnCaption(dynamicQuery, result, 1, "Description");

            var qryCProfileParameters = new List<ParameterValue>();

            if (rowsCProfileParameter > 0)
            {
                for (var i = 0; i < rowsCProfileParameter; i++)
                {
                    var cProfileParameters = new ParameterValue();
                    cProfileParameters.Value = result.Rows[i][0].ToString();
                    cProfileParameters.ValueColumnName = valueColumnName;
                    cProfileParameters.DescriptionColumnName = descriptionColumnName;

                    // With a single column the description stays unset, and the description
                    // caption is still attached to every value.
                    if (colsCProfileParameter > 1) { cProfileParameters.Description = result.Rows[i][1].ToString(); }

                    qryCProfileParameters.Add(cProfileParameters);
                };
            }

            // A query that returns no rows gives an empty list, not null.
            return qryCProfileParameters;
        }
    }
}
