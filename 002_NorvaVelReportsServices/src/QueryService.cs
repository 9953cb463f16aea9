/*
 * Runs queries and schema reads on named connection profiles and returns the rows as DataTables.
 * Every entry point resolves its profile through Profile, which throws on an unknown name. All
 * query overloads funnel into Run, which logs, chooses the path and decides whether a failure
 * throws or yields the table as it stands. Fill branches on the connection type. Web-service types
 * build their own client and merge its table into the caller's. An IRIS or Health profile with a
 * connector goes through FromDataService. Every other type goes through Open, which starts the
 * connection class and hands back its command, adapter, connection string and Close.
 */
using System.Data;
using System.Data.Common;
using System.Net;
using DevExpress.DataAccess.ConnectionParameters;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Connections;
using NorvaVel.Reports.Core.Models.DataService;
using NorvaVel.Reports.Core.Models.MDX;
using NorvaVel.Reports.Core.Models.Views;
using static NorvaVel.Reports.Services.WebReportsKeys;

namespace NorvaVel.Reports.Services
{
    /// <summary>
    /// Runs queries on connection profiles. The profile is found by name or id through the
    /// connection-profile service, which puts in the signed-in user's private credentials when
    /// the profile is private; the connection class of its type opens, runs the query and closes.
    /// DeepSee, RevQ, Datasent and InterProse ACE profiles are web services asked over HTTP, and
    /// an IRIS profile set to use a data service connector goes through that connector.
    /// </summary>
    public class QueryService : IQueryService
    {
        /// <summary>
        /// Finds profiles in Profile and, when ResolveIP is on, resolves the server address in
        /// Open.
        /// </summary>
        private readonly IConnectionProfileService connectionProfileService;
        /// <summary>
        /// Turns DeepSee MDX answers into tables; it is used only by DeepSeeQuery.
        /// </summary>
        private readonly IMDXService mdxService;
        /// <summary>
        /// Read only for the ResolveIP switch in Open.
        /// </summary>
        private readonly IConfiguration configuration;
        private readonly ILogger<QueryService> logger;

        public QueryService(IConnectionProfileService connectionProfileService, IMDXService mdxService, IConfiguration configuration, ILogger<QueryService> logger)
        {
            this.connectionProfileService = connectionProfileService;
            this.mdxService = mdxService;
            this.configuration = configuration;
            this.logger = logger;
        }

        /// <summary>
        /// Sets every null cell of a numeric column to 0; other columns keep their nulls.
        /// </summary>
        public DataTable ReplaceNumericNulls(DataTable dataTable, int conID, string viewID)
        {
            foreach (DataColumn column in dataTable.Columns)
            {
                var typeCode = Type.GetTypeCode(column.DataType);
                // TypeCode SByte through Decimal covers the integer, floating-point and decimal
                // types, so Boolean, Char, string and date columns are skipped. Computed columns
                // are skipped too, because their values cannot be assigned.
                if (typeCode < TypeCode.SByte || typeCode > TypeCode.Decimal || column.Expression != "")
                {
                    continue;
                }

                // Cleared so that the assignment below cannot fail on a read-only column.
                column.ReadOnly = false;
                // A zero of the column's own type, e.g. 0m for a decimal column or 0.0 for a
                // double one.
                var zero = Convert.ChangeType(0, column.DataType);
                foreach (DataRow row in dataTable.Rows)
                {
                    if (row.IsNull(column))
                    {
                        row[column] = zero;
                    }
                }
            }
            // conID and viewID are used only here, to tag the log entry.
            LoggingExtension.LogApplication(logger, "QueryService | Numeric nulls replaced", "Executions", null, null, conID, viewID, 34);
            return dataTable;
        }

        // The report overloads redact as the view says and throw on error, so a failed query
        // fails the report rather than giving it empty data.
        public DataTable SendQuery(SelectPlatform selectPlatform, string connectionName, string query, ViewInfo viewInfo, DataTable dataTable, string userID = null)
        {
            // The query runs on the caller's already open Select Platform connection, and its rows
            // are added to the caller's table.
            return Run(connectionName, query, viewInfo, dataTable, viewInfo.RedactQuery, userID, null, true, selectPlatform);
        }

        public DataTable SendQuery(string connectionName, string query, ViewInfo viewInfo, string userID = null)
        {
            return Run(connectionName, query, viewInfo, new DataTable("Results"), viewInfo.RedactQuery, userID, null, true);
        }

        /// <summary>
        /// Each part of the query between splitters becomes one table, Results1, Results2 and so on.
        /// </summary>
        public DataSet DatasentSendQuery(string connectionName, string query, ViewInfo viewInfo, string splitter, string userID = null)
        {
            var dataSet = new DataSet("VDMData");
            // Empty and whitespace-only parts are dropped. For example, "A;;B" with splitter ";"
            // gives two tables, Results1 and Results2. Each part throws on error, so one failed
            // part fails the whole set.
            foreach (string part in query.Split(splitter, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // The table is named from the count before it is added, so numbering starts at 1.
                dataSet.Tables.Add(SendQuery(connectionName, part, viewInfo, new DataTable("Results" + (dataSet.Tables.Count + 1)), userID));
            }
            return dataSet;
        }

        public DataTable SendQuery(SelectPlatform selectPlatform, string connectionName, string query, ViewInfo viewInfoe, string userID = null)
        {
            return Run(connectionName, query, viewInfoe, new DataTable("Results"), viewInfoe.RedactQuery, userID, null, true, selectPlatform);
        }

        public DataTable SendQuery(string connectionName, string query, ViewInfo viewInfo, DataTable dataTable, string userID = null)
        {
            return Run(connectionName, query, viewInfo, dataTable, viewInfo.RedactQuery, userID, null, true);
        }

        /// <summary>
        /// Without throwOnError a failed query is logged and gives an empty table.
        /// </summary>
        public DataTable SendQuery(string connectionName, string query, bool redactQuery = false, string userID = null, string optionalMessage = null, bool throwOnError = false)
        {
            // Unlike the view overloads, this one defaults to logging the failure and returning an
            // empty table.
            return Run(connectionName, query, null, new DataTable("Results"), redactQuery, userID, optionalMessage, throwOnError);
        }

        /// <summary>
        /// Fills the result with the rows as JSON, their column schema and "Success"; errors are
        /// thrown for the caller to report.
        /// </summary>
        public TableResult SendQuery(TableResult tableResult, string connectionName, string query, bool redactQuery = false, string userID = null)
        {
            // Forces throwOnError so that a failure never turns into an empty "Success" result.
            DataTable table = SendQuery(connectionName, query, redactQuery, userID, null, true);
            tableResult.Result = JsonConvert.SerializeObject(table);
            tableResult.Schema = TableResultSchema.FromTable(table);
            tableResult.Message = "Success";
            return tableResult;
        }

        public DataTable GetSchema(string connectionName, string schemaType)
        {
            var profile = Profile(connectionName);
            var dataService = DataService(profile);
            if (dataService != null)
            {
                // A connector profile asks the connector for the schema instead of opening a
                // direct connection.
                return FromDataService(dataService.DataServiceLoadTables(profile.UserName, profile.Password, schemaType));
            }
            // Otherwise this is the ADO.NET GetSchema of a freshly opened connection, which is
            // closed again in Schema.
            return Schema(profile, connection => connection.GetSchema(schemaType));
        }

        public DataTable GetSchemaColumns(string connectionName, string schemaType, string schema, string table)
        {
            var profile = Profile(connectionName);
            var dataService = DataService(profile);
            if (dataService != null)
            {
                return FromDataService(dataService.DataServiceLoadTableColumns(profile.UserName, profile.Password, table, schema, schemaType));
            }
            // Oracle's restrictions start at the owner, the other clients' at the catalog.
            string[] restrictions = profile.ConnectionType == ConnectionProfileType.ORACLE ? new[] { schema, table } : new[] { null, schema, table };
            // For example, schema "dbo" and table "Orders" give {null, "dbo", "Orders"}, while
            // Oracle gets {"dbo", "Orders"}.
            return Schema(profile, connection => connection.GetSchema(schemaType, restrictions));
        }

        public DataTable GetDataSourceInformation(string connectionName)
        {
            var profile = Profile(connectionName);
            var dataService = DataService(profile);
            if (dataService != null)
            {
                return FromDataService(dataService.DataServiceDataSourceInformation(profile.UserName, profile.Password));
            }
            return Schema(profile, connection => connection.GetSchema(DbMetaDataCollectionNames.DataSourceInformation));
        }

        /// <summary>
        /// "Success" when the profile's connection opens (or its web service accepts the
        /// credentials), otherwise the error's message.
        /// </summary>
        public string CheckConnection(string connectionName)
        {
            // Declared outside the try so that the catch can log the profile id, which is 0 when
            // Profile itself threw.
            ConnectionProfileViewModel profile = null;
            try
            {
                profile = Profile(connectionName);
                var dataService = DataService(profile);
                switch (profile.ConnectionType)
                {
                    case ConnectionProfileType.REVQ_SAAS:
                        var revQ = new RevQ();
                        revQ.ChangeUrl(profile.Server);
                        var response = revQ.TestCredentials(profile.UserName, profile.Password, profile.Organization);
                        // RevQ reports its own status; its message is returned in place of
                        // "Success".
                        return response.Status == RevQStatusCode.Success ? "Success" : response.Message;
                    case ConnectionProfileType.INTERSYSTEM_DEEPSEE:
                    case ConnectionProfileType.INTERSYSTEM_BI:
                        var deepSee = new DeepSee { UserName = profile.UserName, Password = profile.Password };
                        deepSee.Open();
                        try
                        {
                            // Posts an empty body to Info/Cubes; any exception it throws reaches
                            // the catch below and becomes the returned text.
                            deepSee.Connection.UploadString(profile.Server + "Info/Cubes", "");
                        }
                        finally
                        {
                            deepSee.Close();
                        }
                        break;
                    default:
                        if (dataService != null)
                        {
                            // The reply's rows are discarded; only FromDataService throwing on an
                            // error reply matters here.
                            FromDataService(dataService.DataServiceConnectionOpen(profile.UserName, profile.Password));
                            break;
                        }
                        // Opens and closes at once; types with no case in Open throw there, and
                        // that message is what this returns.
                        Open(profile).Close();
                        break;
                }
                return "Success";
            }
            catch (Exception ex)
            {
                logger.LogApplication(ex, "QueryService | Connection check failed on " + connectionName + ": " + ex.Message,
                    new LogAction { ApplicationType = "Executions", ErrorType = "Error", ConnectionProfileID = profile?.ConnectionProfileId ?? 0, ErrorId = 38 });
                // Nothing is thrown to the caller, so "Success" is the only way to tell a working
                // connection from an error text.
                return ex.Message;
            }
        }

        /// <summary>
        /// The connection string the profile's connection class builds; opening it checks it.
        /// </summary>
        public DataConnectionParametersBase GetProfileConnectionString(string connectionName)
        {
            // The connection is opened only to prove the string works; a failed open throws
            // straight to the caller.
            var connection = Open(Profile(connectionName));
            connection.Close();
            return new CustomStringConnectionParameters(connection.ConnectionString);
        }

        private ConnectionProfileViewModel Profile(string connectionName)
        {
            // An unknown name becomes an exception naming the profile, rather than a null that
            // would fail later.
            return connectionProfileService.GetConnectionProfile(connectionName)
                ?? throw new InvalidOperationException("Connection profile '" + connectionName + "' was not found.");
        }

        /// <summary>
        /// Adds the query's rows to dataTable, through the open Select Platform connection when one
        /// is given. The query text is logged unless redactQuery is set.
        /// </summary>
        private DataTable Run(string connectionName, string query, ViewInfo viewInfo, DataTable dataTable, bool redactQuery, string userID, string optionalMessage, bool throwOnError, SelectPlatform openConnection = null)
        {
            // Declared outside the try so that the failure log can name the profile, or 0 when the
            // lookup failed.
            ConnectionProfileViewModel profile = null;
            try
            {
                profile = Profile(connectionName);
                // A null optionalMessage concatenates as empty. With redactQuery, only the profile
                // name is logged.
                LoggingExtension.LogApplication(logger, optionalMessage + "QueryService | Sending query to " + profile.ProfileName + (redactQuery ? " (query redacted)" : ": " + query),
                    "Executions", null, userID, profile.ConnectionProfileId, viewInfo?.ID, 35);
                QueryCharacterDiagnostics.LogIfPresent(logger, query, profile.ConnectionProfileId, userID, viewInfo?.ID);
                if (openConnection != null)
                {
                    // The caller's connection is used as given; the profile is still looked up for
                    // logging.
                    Fill(openConnection.CmdFill, openConnection.DAFill, query, dataTable);
                }
                else
                {
                    Fill(profile, query, viewInfo, dataTable, userID);
                }
                // The count covers every row in dataTable, including any it held before this call.
                LoggingExtension.LogApplication(logger, optionalMessage + "QueryService | Query returned " + dataTable.Rows.Count + " rows",
                    "Executions", null, userID, profile.ConnectionProfileId, viewInfo?.ID, 36);
                return dataTable;
            }
            catch (Exception ex)
            {
                // The query text is appended only when it is not redacted, matching the log at the
                // start.
                logger.LogApplication(ex, optionalMessage + "QueryService | Query failed on " + connectionName + ": " + ex.Message + (redactQuery ? "" : " | Query: " + query),
                    new LogAction { ApplicationType = "Executions", ErrorType = "Error", UserId = userID, ConnectionProfileID = profile?.ConnectionProfileId ?? 0, ViewId = viewInfo?.ID, ErrorId = 37 });
                if (throwOnError)
                {
                    // A bare throw keeps the original exception and its stack trace.
                    throw;
                }
                // The caller gets the table as it stands, which may already hold rows.
                return dataTable;
            }
        }

        private static void Fill(DbCommand command, DbDataAdapter adapter, string query, DataTable dataTable)
        {
            // The query is set on the connection's command before the paired adapter adds rows to
            // dataTable.
            command.CommandText = query;
            adapter.Fill(dataTable);
        }

        private void Fill(ConnectionProfileViewModel profile, string query, ViewInfo viewInfo, DataTable dataTable, string userID)
        {
            // Filled only by the web-service and connector branches, and merged into dataTable at
            // the end.
            DataTable result;
            var dataService = DataService(profile);
            switch (profile.ConnectionType)
            {
                case ConnectionProfileType.INTERSYSTEM_DEEPSEE:
                case ConnectionProfileType.INTERSYSTEM_BI:
                    result = DeepSeeQuery(profile, query, viewInfo);
                    break;
                case ConnectionProfileType.REVQ_SAAS:
                    var revQ = new RevQ();
                    revQ.ChangeUrl(profile.Server);
                    var response = revQ.GetReportsDataService(profile.UserName, profile.Password, profile.Organization, query);
                    if (response.Status != RevQStatusCode.Success)
                    {
                        throw new InvalidOperationException(response.Message);
                    }
                    // Only the first table of RevQ's data set is used; no table gives an empty
                    // one.
                    result = response.Dataset?.Tables.Count > 0 ? response.Dataset.Tables[0] : new DataTable();
                    break;
                case ConnectionProfileType.DATASENT:
                    // The query text is posted to the server, which answers with the rows as JSON.
                    var datasent = new Datasent { UserName = profile.UserName, Password = profile.Password };
                    datasent.Open();
                    try
                    {
                        // The server's reply is read as a DataTable; a body that deserializes to
                        // null gives an empty table.
                        result = JsonConvert.DeserializeObject<DataTable>(datasent.Connection.UploadString(profile.Server, query)) ?? new DataTable();
                    }
                    finally
                    {
                        datasent.Close();
                    }
                    break;
                case ConnectionProfileType.INTER_ACE:
                    // The ACE client takes the profile's APIKey, ReportName, ClientId and
                    // Parameters as its UserName, Password, DSN and SelectProduct.
                    var ace = new InterproseACE
                    {
                        Server = profile.Server,
                        UserName = profile.APIKey,
                        Password = profile.ReportName,
                        DSN = profile.ClientId,
                        SelectProduct = profile.Parameters,
                        LogApplication = (message, errorId, errorType) => LoggingExtension.LogApplication(logger, message, "Executions", errorType, userID, profile.ConnectionProfileId, viewInfo?.ID, errorId)
                    };
                    // viewInfo is null for the plain overloads, which use the one-argument Fill.
                    result = viewInfo == null ? ace.Fill(query) : ace.Fill(query, viewInfo);
                    break;
                default:
                    if (dataService != null)
                    {
                        result = FromDataService(dataService.DataServiceStandardQuery(profile.UserName, profile.Password, query));
                        break;
                    }
                    var connection = Open(profile);
                    try
                    {
                        // Direct connections fill the caller's table themselves, so the return
                        // below skips the merge.
                        Fill(connection.Command, connection.Adapter, query, dataTable);
                    }
                    finally
                    {
                        connection.Close();
                    }
                    return;
            }
            // Merge adds the result's rows and any columns dataTable lacks; with no primary key,
            // rows are appended rather than matched.
            dataTable.Merge(result);
        }

        /// <summary>
        /// DRILLTHROUGH queries list the facts behind a cell; the others give the cube's axes and
        /// cells. Server is the DeepSee REST address ending in "/", as the connection test uses it.
        /// </summary>
        private DataTable DeepSeeQuery(ConnectionProfileViewModel profile, string query, ViewInfo viewInfo)
        {
            var deepSee = new DeepSee { UserName = profile.UserName, Password = profile.Password };
            deepSee.Open();
            try
            {
                // The header is set before the upload, because the body posted below is JSON.
                deepSee.Connection.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                // Leading whitespace and letter case are ignored, so " drillthrough SELECT ..."
                // counts as drill-through.
                bool drillThrough = query.TrimStart().StartsWith("DRILLTHROUGH", StringComparison.OrdinalIgnoreCase);
                // The body is {"MDX": query}, posted to Data/MDXDrillthrough or Data/MDXExecute
                // under the profile's Server.
                string data = deepSee.Connection.UploadString(profile.Server + (drillThrough ? "Data/MDXDrillthrough" : "Data/MDXExecute"), JsonConvert.SerializeObject(new { MDX = query }));
                return drillThrough ? mdxService.DrillDown(data, viewInfo) : mdxService.PopulateDeepSeeTable(JsonConvert.DeserializeObject<MDXQueryResult>(data), data, viewInfo);
            }
            finally
            {
                deepSee.Close();
            }
        }

        private static IRIS DataService(ConnectionProfileViewModel profile)
        {
            // Only IRIS and Health profiles with UseDataServiceConnector get a connector client,
            // built new on each call. Null tells the caller to connect directly.
            bool iris = profile.ConnectionType == ConnectionProfileType.INTERSYSTEM_IRIS || profile.ConnectionType == ConnectionProfileType.INTERSYSTEM_HEALTH;
            return iris && profile.UseDataServiceConnector ? new IRIS { UseDataServiceConnector = true, DataServiceConnector = profile.DataServiceConnector } : null;
        }

        /// <summary>
        /// The connector answers "Error: ..." on failure and otherwise the rows as JSON.
        /// </summary>
        private static DataTable FromDataService(StandardQueryResult result)
        {
            // A missing answer, or a Message starting with "Error", is thrown so that it surfaces
            // like any failed query.
            if (result == null || result.Message?.StartsWith("Error") == true)
            {
                throw new InvalidOperationException(result?.Message ?? "The data service connector gave no answer.");
            }
            // An empty Result gives an empty table rather than an error.
            return string.IsNullOrEmpty(result.Result) ? new DataTable() : JsonConvert.DeserializeObject<DataTable>(result.Result);
        }

        private DataTable Schema(ConnectionProfileViewModel profile, Func<DbConnection, DataTable> read)
        {
            var connection = Open(profile);
            try
            {
                // The metadata is read through the ADO.NET connection behind the opened command;
                // the finally below always closes it.
                return read(connection.Command.Connection);
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Opens the connection class of the profile's type with the profile's fields, as the
        /// connection test does, and hands back its fill command and adapter, the connection string
        /// it built and its Close.
        /// </summary>
        private (DbCommand Command, DbDataAdapter Adapter, string ConnectionString, Action Close) Open(ConnectionProfileViewModel profile)
        {
            string server = profile.Server;
            // Convert.ToBoolean gives false for a missing ResolveIP setting and throws on text
            // other than true or false. Snowflake profiles keep their configured server.
            if (Convert.ToBoolean(configuration.GetSection("ResolveIP").Value) && profile.ConnectionType != ConnectionProfileType.SNOWFLAKE)
            {
                server = connectionProfileService.ResolveIP(profile);
            }

            switch (profile.ConnectionType)
            {
                case ConnectionProfileType.SQL_CLIENT:
                    // Each case sets the class's fields from the profile, opens it and returns its
                    // fill command, adapter, built connection string and Close.
                    var mssql = new MSSQL { UserName = profile.UserName, Password = profile.Password, Database = profile.Database, Server = server, Trusted = profile.TrustedConnection, Encrypted = profile.Encrypted, TrustServerCertificate = profile.TrustServerCertificate };
                    mssql.Open();
                    return (mssql.CmdFill, mssql.DAFill, mssql.ConnectionString, mssql.Close);
                case ConnectionProfileType.MYSQL:
                    // MYSQL profiles are opened with Katabat.
                    var mysql = new Katabat { UserName = profile.UserName, Password = profile.Password, Database = profile.Database, Server = server, Trusted = profile.TrustedConnection };
                    mysql.Open();
                    return (mysql.CmdFill, mysql.DAFill, mysql.ConnectionString, mysql.Close);
                case ConnectionProfileType.ORACLE:
                    // The Oracle class gets no Database, only user, password and server.
                    var oracle = new OracleC { UserName = profile.UserName, Password = profile.Password, Server = server };
                    oracle.Open();
                    return (oracle.CmdFill, oracle.DAFill, oracle.ConnectionString, oracle.Close);
                case ConnectionProfileType.INTERSYSTEM_IRIS:
                case ConnectionProfileType.INTERSYSTEM_HEALTH:
                    var iris = new IRIS { UserName = profile.UserName, Password = profile.Password, Database = profile.Database, Server = server, TLSSSL = profile.TLSSL };
                    iris.Open();
                    return (iris.CmdFill, iris.DAFill, iris.ConnectionString, iris.Close);
                case ConnectionProfileType.INTERSYSTEM_CACHE:
                    var cache = new CACHE { UserName = profile.UserName, Password = profile.Password, Database = profile.Database, Server = server, TLSSSL = profile.TLSSL };
                    cache.Open();
                    return (cache.CmdFill, cache.DAFill, cache.ConnectionString, cache.Close);
                case ConnectionProfileType.ROCKETU2:
                    var u2 = new RocketU2 { UserName = profile.UserName, Password = profile.Password, Database = profile.Database, Server = server, TLSSSL = profile.TLSSL };
                    u2.Open();
                    return (u2.CmdFill, u2.DAFill, u2.ConnectionString, u2.Close);
                case ConnectionProfileType.SELECT_PLATFORM:
                    // Select Platform and ODBC connect through the profile's DSN as well as the
                    // server.
                    var select = new SelectPlatform { UserName = profile.UserName, Password = profile.Password, DSN = profile.DSN, Server = server };
                    select.Open();
                    return (select.CmdFill, select.DAFill, select.ConnectionString, select.Close);
                case ConnectionProfileType.STANDARD_ODBC:
                case ConnectionProfileType.MICROSOFT_ODBC:
                    var odbc = new StandardODBC { UserName = profile.UserName, Password = profile.Password, DSN = profile.DSN, Server = server };
                    odbc.Open();
                    return (odbc.CmdFill, odbc.DAFill, odbc.ConnectionString, odbc.Close);
                case ConnectionProfileType.SNOWFLAKE:
                    var snowflake = new SnowflakeCon { UserName = profile.UserName, Password = profile.Password, Database = profile.Database, Server = server };
                    snowflake.Open();
                    return (snowflake.CmdFill, snowflake.DAFill, snowflake.ConnectionString, snowflake.Close);
                default:
                    // DeepSee, RevQ, Datasent and ACE types never reach here from Fill, but a
                    // check of such a profile without its own case would end here.
                    throw new NotSupportedException($"Connection type '{profile.ConnectionType}' is not supported");
            }
        }
    }
}
