/*
 * Loads several in-memory DataTables into session-scoped temporary tables on one SQL Server,
 * Oracle or MySQL connection, then runs a single SELECT across them so rows from different sources
 * can be joined inside that database. Each ProcessMDS overload opens the connection and creates
 * one temp table per DataTable from its column types. It then copies the rows in, by bulk copy for
 * SQL Server and Oracle or by one parameterized multi-row INSERT for MySQL, and for SQL Server and
 * Oracle it also tries to index the link fields. The query combines a select list built here with
 * the join and filter text from the view service. Creation, loading and the query must all run on
 * the same open connection, because the temp tables are private to its session. Failures are
 * logged and returned as an empty DataTable instead of an exception.
 */
using System.Data;
using System.Data.SqlClient;
using System.Security.Claims;
using System.Text;
using System.Text.RegularExpressions;
using NorvaVel.Reports.Core.Extensions;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models.Tables;
using NorvaVel.Reports.Core.Models.Views;
using NorvaVel.Reports.Database;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MySql.Data.MySqlClient;
using Oracle.ManagedDataAccess.Client;

namespace NorvaVel.Reports.Services;

/// <summary>
/// Keeps no per-call state in fields; each ProcessMDS call works only on the connection and
/// ViewInfo it is given, so overloads can be chosen purely by connection type.
/// </summary>
public class MDSService : IMDSService
{
    private readonly WebReportsDatabaseContext databaseContext;
    private readonly ILogger<MDSService> logger;
    /// <summary>
    /// Read only by the Oracle overload, which pulls the schema user out of the DefaultConnection
    /// string.
    /// </summary>
    private readonly IConfiguration config;
    /// <summary>
    /// Supplies the join text (CreateMultiDBLinkStatement and its Oracle and MySQL variants) and
    /// the WHERE filter text that ProcessMDS splices into its query.
    /// </summary>
    private readonly IView viewService;
    private readonly IHttpContextAccessor httpContext;
    private readonly string? currentUserId;
    public MDSService(WebReportsDatabaseContext databaseContext,
      ILogger<MDSService> logger, IView viewService,
      IHttpContextAccessor httpContext, IConfiguration config
      )
    {
        this.databaseContext = databaseContext;
        this.logger = logger;
        this.config = config;
        this.viewService = viewService;
        this.httpContext = httpContext;
        // Resolved once, when the service is constructed, from the request user's name-identifier
        // claim. It is null when there is no HttpContext or user, and every log entry written by
        // this instance carries this value.
        currentUserId =
    httpContext?.HttpContext?.User?.FindFirstValue("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier");
    }

    /// <summary>
    /// Builds the SQL Server select list from viewInfo.ReportFields in order. Fields of Type
    /// "Expression" become quoted string literals with single quotes doubled; other fields get "[#"
    /// prefixed to their Value(true, true) text. For example, an expression "it's" followed by a
    /// column field yields "'it''s',[#" plus that column's Value(true, true) text.
    /// </summary>
    private static string CreateMDSSelectStatement(ViewInfo viewInfo)
    {
        string mdsSelectStatement = "";

        for (int i = 0; i <= viewInfo.ReportFields.Count - 1; i++)
        {
            if (viewInfo.ReportFields[i].Type == "Expression")
            {
                mdsSelectStatement = mdsSelectStatement + "'" + CheckForQuote(viewInfo.ReportFields[i].Value()) + "',";
            }
            else
            {
                mdsSelectStatement = mdsSelectStatement + "[#" + viewInfo.ReportFields[i].Value(true, true) + ",";
            }
        }

        // TrimEnd strips every trailing comma, not just the one appended by the loop; with no
        // report fields the result is an empty string.
        return mdsSelectStatement.TrimEnd(",".ToCharArray());
    }

    /// <summary>
    /// MySQL counterpart of CreateMDSSelectStatement: literals are escaped by
    /// MySqlHelper.EscapeString instead of quote doubling, and non-expression fields get a leading
    /// backtick before Value(true, true, true).
    /// </summary>
    private static string CreateMySQLMDSSelectStatement(ViewInfo viewInfo)
    {
        string mdsSelectStatement = "";

        for (int i = 0; i <= viewInfo.ReportFields.Count - 1; i++)
        {
            if (viewInfo.ReportFields[i].Type == "Expression")
            {
                mdsSelectStatement = mdsSelectStatement + "'" + MySqlHelper.EscapeString(viewInfo.ReportFields[i].Value()) + "',";
            }
            else
            {
                mdsSelectStatement = mdsSelectStatement + "`" + viewInfo.ReportFields[i].Value(true, true, true) + ",";
            }
        }

        return mdsSelectStatement.TrimEnd(",".ToCharArray());
    }

    /// <summary>
    /// Oracle counterpart: every item is prefixed with the quoted schema, e.g. schema REP and
    /// expression abc give "REP"."ABC". Expression values are uppercased and their double quotes
    /// doubled, while other fields use their uppercased OracleValue(true, true) text.
    /// </summary>
    private static string CreateOracleMDSSelectStatement(ViewInfo viewInfo, string schema)
    {
        string mdsSelectStatement = "";

        for (int i = 0; i <= viewInfo.ReportFields.Count - 1; i++)
        {
            if (viewInfo.ReportFields[i].Type == "Expression")
            {
                mdsSelectStatement = mdsSelectStatement + "\"" + schema + "\"." + "\"" + viewInfo.ReportFields[i].Value().ToUpper().Replace("\"", "\"\"") + "\"" + ",";
            }
            else
            {
                mdsSelectStatement = mdsSelectStatement + "\"" + schema + "\"." + "\"" + viewInfo.ReportFields[i].OracleValue(true, true).ToUpper() + ",";
            }
        }

        return mdsSelectStatement.TrimEnd(",".ToCharArray());
    }

    /// <summary>
    /// Produces the column list for the MySQL INSERT: first every DataTable column in backticks,
    /// then each MDSLinkedFields entry rendered for ConName. For columns Id and Name the start is
    /// `Id`,`Name`, before any linked-field text is appended.
    /// </summary>
    private static string CreateMySQLMDSINSERTStatement(ViewInfo viewInfo, string ConName,
      DataTable datatable)
    {
        string mdsSelectStatement = "";

        foreach (DataColumn column in datatable.Columns)
        {
            mdsSelectStatement = mdsSelectStatement + "`" + column.ColumnName + "`" + ",";
        }

        for (int i = 0; i <= viewInfo.MDSLinkedFields.Count - 1; i++)
        {
            // The check is a plain substring search over the text built so far, so a linked field
            // already present (or contained in a longer name) is not appended twice.
            if (!mdsSelectStatement.Contains(viewInfo.MDSLinkedFields[i].Value(true, true, true, true,
             ConName)))
            {
                mdsSelectStatement = mdsSelectStatement + viewInfo.MDSLinkedFields[i].Value(true, true, true, true,
                 ConName);
            }
        }

        return mdsSelectStatement.TrimEnd(",".ToCharArray());
    }

    /// <summary>
    /// Linear search by exact TableName that returns the first match, or null when no report table
    /// has that name.
    /// </summary>
    private Table? ReturnTable(ViewInfo Report, string TableName)
    {
        for (int i = 0; i <= Report.ReportTables.Count - 1; i++)
        {
            if (Report.ReportTables[i].TableName == TableName) return Report.ReportTables[i];
        }

        return default;
    }

    /// <summary>
    /// SQL Server path. The connection must be passed in closed, because Open is called here and an
    /// already-open connection throws, which lands in the catch and yields an empty table.
    /// </summary>
    public DataTable ProcessMDS(DataSet dataSet, SqlConnection sqlConnection,
      ViewInfo viewInfo)
    {
        try
        {
            string tableList = "";
            var tableMatchStatement = viewService.CreateMultiDBLinkStatement(viewInfo);
            var mdsSelectStatement = CreateMDSSelectStatement(viewInfo);
            string filterExpression = "";
            string querySQL = "";

            // 3. Open connection and execute query
            bool serverToServerLink = false; // Initialize

            // Everything from here to Fill must share this one open session, since the # temp
            // tables created below exist only inside it.
            sqlConnection.Open();
            foreach (DataTable dataSource in dataSet.Tables)
            {
                logger.LogApplication($"MDSService | Creating Temp Table: {dataSource.TableName}", "Executions",
                        userId: currentUserId, viewId: viewInfo.ID, errorId: 49);
                // The CREATE and the bulk copy both turn dots into underscores, so a source named
                // dbo.Orders is created and loaded as [#dbo_Orders].
                CreateMDBSQLTable(dataSource, dataSource.TableName, sqlConnection);
                // Bulk insert into tempdb on sql server
                var tempDB = new SqlBulkCopy(sqlConnection);
                tempDB.DestinationTableName = "[#" + dataSource.TableName.Replace(".", "_") + "]";
                tempDB.WriteToServer(dataSource);
                // tableList keeps the raw table name and is used only by the server-to-server
                // query form below.
                tableList = tableList + "[#" + dataSource.TableName + "],";
            }

            // Indexes are added after all rows are copied; both index helpers swallow their own
            // errors, so a failed index never stops the query.
            CreateMDBSQLTableIndexes(viewInfo.ReportTables, sqlConnection);
            CreateMDBSQLTableIndexesDestinationTables(viewInfo.ReportTables, sqlConnection);

            tableList = tableList.TrimEnd(",".ToCharArray());

            // Decides the query shape. Only the first Implicit link of each table is examined,
            // since break leaves just the inner loop, and the flag becomes true as soon as one
            // such link joins two tables whose Connection values differ.
            for (int i = 0; i <= viewInfo.ReportTables.Count - 1; i++)
            {
                if (viewInfo.ReportTables[i].Links != null)
                {
                    for (int j = 0; j <= viewInfo.ReportTables[i].Links.Count - 1; j++)
                    {
                        if (viewInfo.ReportTables[i].Links[j].Type == "Implicit")
                        {
                            // ReturnTable returns null for an unknown table name, and reading
                            // Connection then throws into the catch below, which yields an empty
                            // result.
                            if (ReturnTable(viewInfo, viewInfo.ReportTables[i].Links[j].SourceTable).Connection ==
                              ReturnTable(viewInfo, viewInfo.ReportTables[i].Links[j].DestinationTable).Connection)
                            {
                                break;
                            }
                            else
                            {
                                serverToServerLink = true;
                                break;
                            }
                        }
                    }
                }
            }

            filterExpression = viewService.GetExpressionFilterStatement(viewInfo, "", true);
            var BooleanFilter = viewService.GetExpressionFilterStatement(viewInfo, "", true, true);
            // With a cross-connection link the temp tables are listed in FROM and the link text
            // acts as the WHERE join condition, for example SELECT a,b FROM [#x],[#y] WHERE f AND
            // link. Otherwise the link text itself serves as the FROM clause, and the filter, if
            // any, follows as WHERE.
            if (serverToServerLink)
            {
                if (filterExpression == "")
                {
                    querySQL = "SELECT " + mdsSelectStatement + " FROM " + tableList + " WHERE " + tableMatchStatement;
                }
                else
                {
                    querySQL = "SELECT " + mdsSelectStatement + " FROM " + tableList + " WHERE " + filterExpression + " AND " + tableMatchStatement;
                }
            }
            else
            {
                if (filterExpression == "")
                {
                    querySQL = "SELECT " + mdsSelectStatement + " FROM " + tableMatchStatement;
                }
                else
                {
                    querySQL = "SELECT " + mdsSelectStatement + " FROM " + tableMatchStatement + " WHERE " + filterExpression;
                }
            }

            DataTable result = new DataTable();
            var query = sqlConnection.CreateCommand();
            query.CommandText = querySQL;
            logger.LogApplication($"MDSService | Sending MDS Query: {querySQL}", "Executions",
                    userId: currentUserId, viewId: viewInfo.ID, errorId: 50);

            var adapter = new SqlDataAdapter {SelectCommand = query};
            // Fill reads the whole result set into memory before the connection is closed on the
            // next line.
            adapter.Fill(result);
            sqlConnection.Close();

            logger.LogApplication($"MDSService | Query Results: {result.Rows.Count.ToString()}",
                    "Executions",
                    userId: currentUserId, viewId: viewInfo.ID, errorId: 51);
            return result;
        }
        catch (Exception ex)
        {
            // Any failure in opening, creating, copying or querying is logged with its message
            // only; the connection is closed if open and execution falls through to the empty
            // table.
            logger.LogApplication($"ErrorMDSService | Error processing MDS: {ex.Message}", "Executions",
                userId: currentUserId, viewId: viewInfo.ID, errorId: 48);
            if (sqlConnection.State == ConnectionState.Open) sqlConnection.Close();
        }

        // Callers cannot tell a failure apart from a query that matched nothing, because both
        // return a DataTable with no rows.
        return new DataTable();
    }

    /// <summary>
    /// Oracle path. It follows the SQL Server overload step for step, but it uses global temporary
    /// tables in the user's schema and OracleBulkCopy for loading.
    /// </summary>
    public DataTable ProcessMDS(DataSet dataSet, OracleConnection oracleConnection, ViewInfo viewInfo)
    {
        try
        {
            // Pulls the user name out of the DefaultConnection string, accepting User Id, User ID
            // or UID with optional spaces around "=". For example, "Data Source=db;User Id=rep;"
            // gives rep, and without a match username stays empty.
            var match = Regex.Match(config.GetConnectionString("DefaultConnection"), @"(?i)(?:User\s*Id|User\s*ID|UID)\s*=\s*(?<username>[^;]+)", RegexOptions.IgnoreCase);
            string username = "";
            if (match.Success)
            {
                username = match.Groups["username"].Value;
            }
            string tableList = "";
            string tableMatchStatement = viewService.CreateOracleMultiDBLinkStatement(viewInfo);
            // The same username is used as the schema that qualifies the select list and as the
            // bulk copy's destination schema, so both point at the tables created below.
            var mdsSelectStatement = CreateOracleMDSSelectStatement(viewInfo, username);
            string filterExpression = "";
            string querySQL = "";

            // 3. Open connection and execute query
            bool serverToServerLink = false; // Initialize

            oracleConnection.Open();
            foreach (DataTable dataSource in dataSet.Tables)
            {
                logger.LogApplication($"MDSService | Creating Temp Table: {dataSource.TableName}", "Executions",
                        userId: currentUserId, viewId: viewInfo.ID, errorId: 49);
                CreateMDBSQLTable(dataSource, dataSource.TableName, oracleConnection);
                var tempDB = new OracleBulkCopy(oracleConnection);
                // The destination name has dots replaced, to match the name CreateMDBSQLTable gave
                // the Oracle table.
                tempDB.DestinationTableName = dataSource.TableName.Replace(".", "_");
                tempDB.DestinationSchemaName = username;
                tempDB.WriteToServer(dataSource);
                // Oracle table names here are double-quoted in the list instead of bracketed.
                tableList = tableList + "\"" + dataSource.TableName + "\"" + ",";
            }

            CreateMDBSQLTableIndexes(viewInfo.ReportTables, oracleConnection);
            CreateMDBSQLTableIndexesDestinationTables(viewInfo.ReportTables, oracleConnection);

            tableList = tableList.TrimEnd(",".ToCharArray());

            for (int i = 0; i <= viewInfo.ReportTables.Count - 1; i++)
            {
                if (viewInfo.ReportTables[i].Links != null)
                {
                    for (int j = 0; j <= viewInfo.ReportTables[i].Links.Count - 1; j++)
                    {
                        if (viewInfo.ReportTables[i].Links[j].Type == "Implicit")
                        {
                            if (ReturnTable(viewInfo, viewInfo.ReportTables[i].Links[j].SourceTable).Connection ==
                              ReturnTable(viewInfo, viewInfo.ReportTables[i].Links[j].DestinationTable).Connection)
                            {
                                break;
                            }
                            else
                            {
                                serverToServerLink = true;
                                break;
                            }
                        }
                    }
                }
            }

            // Query assembly and the link check match the SQL Server overload; only the link text
            // comes from CreateOracleMultiDBLinkStatement.
            filterExpression = viewService.GetExpressionFilterStatement(viewInfo, "", true);
            var BooleanFilter = viewService.GetExpressionFilterStatement(viewInfo, "", true, true);
            if (serverToServerLink)
            {
                if (filterExpression == "")
                {
                    querySQL = "SELECT " + mdsSelectStatement + " FROM " + tableList + " WHERE " + tableMatchStatement;
                }
                else
                {
                    querySQL = "SELECT " + mdsSelectStatement + " FROM " + tableList + " WHERE " + filterExpression + " AND " + tableMatchStatement;
                }
            }
            else
            {
                if (filterExpression == "")
                {
                    querySQL = "SELECT " + mdsSelectStatement + " FROM " + tableMatchStatement;
                }
                else
                {
                    querySQL = "SELECT " + mdsSelectStatement + " FROM " + tableMatchStatement + " WHERE " + filterExpression;
                }
            }

            DataTable result = new DataTable();
            var query = oracleConnection.CreateCommand();
            query.CommandText = querySQL;
            logger.LogApplication($"MDSService | Sending MDS Query: {querySQL}", "Executions",
                    userId: currentUserId, viewId: viewInfo.ID, errorId: 50);

            var adapter = new OracleDataAdapter {SelectCommand = query};
            adapter.Fill(result);
            oracleConnection.Close();

            logger.LogApplication($"MDSService | Query Results: {result.Rows.Count.ToString()}",
                    "Executions",
                    userId: currentUserId, viewId: viewInfo.ID, errorId: 51);
            return result;
        }
        catch (Exception ex)
        {
            logger.LogApplication($"ErrorMDSService | Error processing MDS: {ex.Message}", "Executions",
                userId: currentUserId, viewId: viewInfo.ID, errorId: 48);
            if (oracleConnection.State == ConnectionState.Open) oracleConnection.Close();
        }

        return new DataTable();
    }

    /// <summary>
    /// MySQL path. Rows are loaded with a generated INSERT rather than bulk copy, no index helpers
    /// are called, and the connection is disposed before returning.
    /// </summary>
    public DataTable ProcessMDS(DataSet dataSet, MySqlConnection sqlConnection, ViewInfo viewInfo)
    {
        try
        {
            string tableList = "";
            var tableMatchStatement = viewService.CreateMySQLMultiDBLinkStatement(viewInfo);
            var mdsSelectStatement = CreateMySQLMDSSelectStatement(viewInfo);
            string filterExpression = "";
            string querySQL = "";

            // 3. Open connection and execute query
            bool serverToServerLink = false; // Initialize

            sqlConnection.Open();
            foreach (DataTable dataSource in dataSet.Tables)
            {
                logger.LogApplication($"MDSService | Creating Temp Table: {dataSource.TableName}", "Executions",
                        userId: currentUserId, viewId: viewInfo.ID, errorId: 238);
                // CREATE TEMPORARY TABLE ties each table to this session, so closing the
                // connection removes them; DropMySQL removes them earlier on the same open
                // connection.
                CreateMDBSQLTable(dataSource, dataSource.TableName, sqlConnection);
                // BulkInsertMySQL receives the raw table name, while CreateMDBSQLTable replaced
                // dots with underscores when it created the table.
                BulkInsertMySQL(dataSource, dataSource.TableName, sqlConnection, viewInfo);
                // This list uses square brackets and only feeds the server-to-server form of the
                // query.
                tableList = tableList + "[" + dataSource.TableName + "],";
            }

            tableList = tableList.TrimEnd(",".ToCharArray());

            for (int i = 0; i <= viewInfo.ReportTables.Count - 1; i++)
            {
                if (viewInfo.ReportTables[i].Links != null)
                {
                    for (int j = 0; j <= viewInfo.ReportTables[i].Links.Count - 1; j++)
                    {
                        if (viewInfo.ReportTables[i].Links[j].Type == "Implicit")
                        {
                            if (ReturnTable(viewInfo, viewInfo.ReportTables[i].Links[j].SourceTable).Connection ==
                              ReturnTable(viewInfo, viewInfo.ReportTables[i].Links[j].DestinationTable).Connection)
                            {
                                break;
                            }
                            else
                            {
                                serverToServerLink = true;
                                break;
                            }
                        }
                    }
                }
            }

            filterExpression = viewService.GetExpressionFilterStatement(viewInfo, "", true);
            var BooleanFilter = viewService.GetExpressionFilterStatement(viewInfo, "", true, true);
            if (serverToServerLink)
            {
                if (filterExpression == "")
                {
                    querySQL = "SELECT " + mdsSelectStatement + " FROM " + tableList + " WHERE " + tableMatchStatement;
                }
                else
                {
                    querySQL = "SELECT " + mdsSelectStatement + " FROM " + tableList + " WHERE " + filterExpression + " AND " + tableMatchStatement;
                }
            }
            else
            {
                if (filterExpression == "")
                {
                    querySQL = "SELECT " + mdsSelectStatement + " FROM " + tableMatchStatement;
                }
                else
                {
                    querySQL = "SELECT " + mdsSelectStatement + " FROM " + tableMatchStatement + " WHERE " + filterExpression;
                }
            }

            DataTable result = new DataTable();
            var query = sqlConnection.CreateCommand();
            query.CommandText = querySQL;
            logger.LogApplication($"MDSService | Sending MDS Query: {querySQL}", "Executions",
                    userId: currentUserId, viewId: viewInfo.ID, errorId: 239);

            var adapter = new MySqlDataAdapter {SelectCommand = query};
            adapter.Fill(result);
            sqlConnection.Close();

            // The connection object is disposed here, so the caller's instance cannot be reopened
            // after a successful call; setting the parameter to null affects only this method's
            // local copy.
            sqlConnection.Dispose();
            sqlConnection = null;

            logger.LogApplication($"MDSService | Query Results: {result.Rows.Count.ToString()}",
                    "Executions",
                    userId: currentUserId, viewId: viewInfo.ID, errorId: 240);
            return result;
        }
        catch (Exception ex)
        {
            logger.LogApplication($"ErrorMDSService | Error processing MDS: {ex.Message}", "Executions",
                "Error", currentUserId, viewId: viewInfo.ID, errorId: 241);
            // On failure the connection is disposed only if it was still open, so an exception
            // raised before or during Open leaves it undisposed.
            if (sqlConnection.State == ConnectionState.Open)
            {
                sqlConnection.Close();

                sqlConnection.Dispose();
                sqlConnection = null;
            }
        }

        return new DataTable();
    }

    /// <summary>
    /// Sends every row of the table to MySQL in one INSERT ... VALUES (...),(...) statement on the
    /// given connection. String-like values travel as parameters on that single command, and
    /// numeric values are written inline.
    /// </summary>
    public void BulkInsertMySQL(DataTable table, string tableName,
      MySqlConnection sqlConnection, ViewInfo viewInfo)
    {
        string INSERTQuery = $"INSERT INTO {tableName}" +
          $"({CreateMySQLMDSINSERTStatement(viewInfo, tableName, table)})\n";

        // One command collects the parameters of every row, so names must stay unique across the
        // whole batch; the row index in each name ensures that.
        MySqlCommand cmd = new(INSERTQuery, sqlConnection);

        // dynamically add contents to VALUES section
        StringBuilder queryBuilder = new StringBuilder("VALUES\n");

        // dynamically create query string
        int rowIndex = 0;
        foreach (DataRow row in table.Rows!)
        {
            // Each row adds one parenthesised tuple followed by ",\n"; rowIndex rises once per row
            // and forms the first part of each parameter name.
            queryBuilder.Append('(')
              .Append(CreateMySQLMDSValueStatement(viewInfo, row, rowIndex++, cmd))
              .Append("),\n");
        }

        // TrimEnd receives the characters '\n' and ',' and removes every trailing run of them, so
        // "(1),\n(2),\n" ends as "(1),\n(2)" before the semicolon.
        var insertStatement = queryBuilder.ToString().TrimEnd("\n,\n".ToCharArray()) + ";";

        // Only the column part is logged; row values and parameter contents never reach the log.
        logger.LogApplication($"MDSService | MDS Insert Command (Only Columns): {INSERTQuery}", "Executions",
                userId: currentUserId, viewId: viewInfo.ID, errorId: 242);
        cmd.CommandText = INSERTQuery + insertStatement;

        // execution of insert statement
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Drops, for each DataTable, the MySQL temporary table created for it, using the same
    /// dot-to-underscore name. It must run on the session that created the tables, and the first
    /// missing table throws and leaves the later ones in place.
    /// </summary>
    public void DropMySQL(DataSet dataSet, MySqlConnection sqlConnection)
    {
        foreach (DataTable dataSource in dataSet.Tables)
        {
            MySqlCommand cmd4 = new("DROP TEMPORARY TABLE `" + dataSource.TableName.Replace(".", "_") + "`", sqlConnection);
            cmd4.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Creates the local # temp table for one DataTable on SQL Server and returns ExecuteNonQuery's
    /// count boxed as object.
    /// </summary>
    public object? CreateMDBSQLTable(DataTable dataTable, string tableName, SqlConnection sqlConnection)
    {
        SqlCommand cmd2 = new(CreateMDBFromDataTable(tableName.Replace(".", "_"), dataTable), sqlConnection);
        return cmd2.ExecuteNonQuery();
    }

    /// <summary>
    /// MySQL variant: logs the full CREATE TEMPORARY TABLE text before running it.
    /// </summary>
    public object? CreateMDBSQLTable(DataTable dataTable, string tableName, MySqlConnection sqlConnection)
    {
        var query = CreateMDBFromDataTableMySQL(tableName.Replace(".", "_"), dataTable);
        logger.LogApplication($"MDSService | MDS Create Command: {query}", "Executions",
                userId: currentUserId, errorId: 243);
        MySqlCommand cmd2 = new(query, sqlConnection);
        return cmd2.ExecuteNonQuery();
    }

    /// <summary>
    /// Oracle variant: the command text is a PL/SQL block, so an existing table of the same name
    /// does not raise.
    /// </summary>
    public object? CreateMDBSQLTable(DataTable dataTable, string tableName, OracleConnection sqlConnection)
    {
        var query = CreateMDBFromDataTableOracle(tableName.Replace(".", "_"), dataTable);
        logger.LogApplication($"MDSService | MDS Create Command: {query}", "Executions",
                userId: currentUserId, errorId: 243);
        OracleCommand cmd2 = new(query, sqlConnection);
        return cmd2.ExecuteNonQuery();
    }

    /// <summary>
    /// Maps each column to a SQL Server type through SQLGetType; for a table Orders with a string
    /// column Name this gives CREATE TABLE [#Orders] ([Name] VARCHAR(255)) when MaxLength is -1.
    /// </summary>
    private string CreateMDBFromDataTable(string tableName, DataTable dataTable)
    {
        string sqlsc;
        sqlsc = "CREATE TABLE [#" + tableName + "] (\n";
        foreach (DataColumn column in dataTable.Columns)
        {
            sqlsc += "[" + column.ColumnName + "] " + SQLGetType(column) + ",\n";
        }

        // Trimming ',' and '\n' removes the separator after the last column before the closing
        // parenthesis is added.
        sqlsc = sqlsc.TrimEnd(",\n".ToCharArray()) + ")";
        return sqlsc;
    }

    /// <summary>
    /// Tries to index, for each table, the SourceField of each of its links on the # temp table
    /// named after the table's Connection. For example, Connection Sales and field ID give
    /// [INDX_Sales_ID] ON [#Sales] ([ID]).
    /// </summary>
    public object? CreateMDBSQLTableIndexes(List<Table> tables, SqlConnection connection)
    {
        try
        {
            foreach (Table t in tables)
            {
                // A table whose Links is null throws here; like any other error, this ends the
                // remaining loops silently because the catch is empty.
                foreach (TableLink tables1 in t.Links)
                {
                    using (SqlCommand command =
                           new SqlCommand(
                               "USE [tempdb] CREATE NONCLUSTERED INDEX [INDX_TName_FName] ON [#TName] ([FName])"
                                 .Replace("TName", t.Connection).Replace("FName", tables1.SourceField), connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        // Always returns null, whether or not any index was created.
        return null;
    }

    /// <summary>
    /// Oracle version. It removes leading '#' from the Connection, so "#Sales" with field ID
    /// becomes index INDX_Sales_ID on Sales(ID), and each CREATE INDEX runs inside a PL/SQL block
    /// that tolerates an existing index name.
    /// </summary>
    public object? CreateMDBSQLTableIndexes(List<Table> tables, OracleConnection connection)
    {
        try
        {
            foreach (Table t in tables)
            {
                var Connection = t.Connection.TrimStart('#');
                foreach (TableLink tables1 in t.Links)
                {
                    var IndexName = "INDX_" + Connection + "_" + tables1.SourceField;
                    using (OracleCommand command =
                           new OracleCommand(
                            $@"
                            BEGIN
                            EXECUTE IMMEDIATE '
                            CREATE INDEX {IndexName}
                            ON {Connection} ({tables1.SourceField})';
                            EXCEPTION
                            WHEN OTHERS THEN
                            IF SQLCODE != -955 THEN  -- -955 = ORA-00955: name already used
                            RAISE;
                            END IF;
                            END;", connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        return null;
    }

    /// <summary>
    /// Indexes the DestinationField side of each link on the temp table of the table that link
    /// points to, so both ends of a join can be indexed.
    /// </summary>
    public object? CreateMDBSQLTableIndexesDestinationTables(List<Table> tables, SqlConnection connection)
    {
        try
        {
            foreach (Table t in tables)
            {
                foreach (TableLink tables1 in t.Links)
                {
                    string sqlStatement =
                      "USE [tempdb] CREATE NONCLUSTERED INDEX [INDX_TName_FName] ON [#TName] ([FName])";
                    var destinationTable = new Table();
                    // The destination is matched by TableName or TableAlias, first hit wins. If
                    // nothing matches, a fresh empty Table is used and its Connection fills in the
                    // table name.
                    for (int i = 0; i < tables.Count; i++)
                    {
                        if (tables[i].TableName == tables1.DestinationTable || tables[i].TableAlias ==
                          tables1.DestinationTable)
                        {
                            destinationTable = tables[i];
                            break;
                        }
                    }

                    sqlStatement = sqlStatement.Replace("TName", destinationTable.Connection);
                    sqlStatement = sqlStatement.Replace("FName", tables1.DestinationField);

                    using (SqlCommand command = new SqlCommand(sqlStatement, connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        return null;
    }
    /// <summary>
    /// Performs the same destination lookup and placeholder replacement as the SQL Server overload,
    /// executes the resulting text through an OracleCommand, and swallows any error; it always
    /// returns null.
    /// </summary>
    public object? CreateMDBSQLTableIndexesDestinationTables(List<Table> tables, OracleConnection connection)
    {
        try
        {
            foreach (Table t in tables)
            {
                foreach (TableLink tables1 in t.Links)
                {
                    string sqlStatement =
                      "USE [tempdb] CREATE NONCLUSTERED INDEX [INDX_TName_FName] ON [#TName] ([FName])";
                    var destinationTable = new Table();
                    for (int i = 0; i < tables.Count; i++)
                    {
                        if (tables[i].TableName == tables1.DestinationTable || tables[i].TableAlias ==
                          tables1.DestinationTable)
                        {
                            destinationTable = tables[i];
                            break;
                        }
                    }

                    sqlStatement = sqlStatement.Replace("TName", destinationTable.Connection);
                    sqlStatement = sqlStatement.Replace("FName", tables1.DestinationField);

                    using (OracleCommand command = new OracleCommand(sqlStatement, connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        return null;
    }

    /// <summary>
    /// Identical in body to the Oracle overload of CreateMDBSQLTableIndexesDestinationTables: it
    /// builds the same statement per link, runs it on the Oracle connection, swallows errors and
    /// returns null.
    /// </summary>
    public object? CreateMDBOracleTableIndexesDestinationTables(List<Table> tables, OracleConnection connection)
    {
        try
        {
            foreach (Table t in tables)
            {
                foreach (TableLink tables1 in t.Links)
                {
                    string sqlStatement =
                      "USE [tempdb] CREATE NONCLUSTERED INDEX [INDX_TName_FName] ON [#TName] ([FName])";
                    var destinationTable = new Table();
                    for (int i = 0; i < tables.Count; i++)
                    {
                        if (tables[i].TableName == tables1.DestinationTable || tables[i].TableAlias ==
                          tables1.DestinationTable)
                        {
                            destinationTable = tables[i];
                            break;
                        }
                    }

                    sqlStatement = sqlStatement.Replace("TName", destinationTable.Connection);
                    sqlStatement = sqlStatement.Replace("FName", tables1.DestinationField);

                    using (OracleCommand command = new OracleCommand(sqlStatement, connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        return null;
    }

    /// <summary>
    /// Builds the MySQL CREATE TEMPORARY TABLE text with backticked names and an extra
    /// auto-increment id as primary key ahead of the data columns.
    /// </summary>
    private string CreateMDBFromDataTableMySQL(string tableName, DataTable dataTable)
    {
        string sqlsc;

        sqlsc = "CREATE TEMPORARY TABLE `" + tableName + "` (\n";
        // The added id column is not part of the DataTable, which is why the INSERT lists its
        // columns explicitly instead of relying on column order.
        sqlsc += "id MEDIUMINT NOT NULL AUTO_INCREMENT,";
        foreach (DataColumn column in dataTable.Columns)
        {
            sqlsc += "`" + column.ColumnName + "` " + MySQLGetType(column) + ",\n";
        }

        sqlsc += "PRIMARY KEY (id),\n";
        // The PRIMARY KEY clause is appended last so that trimming only drops its trailing ",\n".
        sqlsc = sqlsc.TrimEnd(",\n".ToCharArray()) + ")";
        return sqlsc;
    }

    /// <summary>
    /// Builds a GLOBAL TEMPORARY TABLE with ON COMMIT PRESERVE ROWS, so rows loaded by bulk copy
    /// stay visible to this session across commits until it ends.
    /// </summary>
    private string CreateMDBFromDataTableOracle(string tableName, DataTable dataTable)
    {
        string sqlsc;
        sqlsc = "CREATE GLOBAL TEMPORARY TABLE " + tableName + " (\n";
        foreach (DataColumn column in dataTable.Columns)
        {
            sqlsc += column.ColumnName + " " + OracleGetType(column) + ",\n";
        }

        sqlsc = sqlsc.TrimEnd(",\n".ToCharArray()) + ")\nON COMMIT PRESERVE ROWS";
        // Runs the CREATE through EXECUTE IMMEDIATE and ignores error -955, so running it again
        // with a table already defined reuses that definition instead of failing.
        sqlsc = $@"
                            BEGIN
                            EXECUTE IMMEDIATE '{sqlsc}';
                            EXCEPTION
                            WHEN OTHERS THEN
                            IF SQLCODE != -955 THEN  -- -955 = ORA-00955: name already used
                            RAISE;
                            END IF;
                            END;";
        return sqlsc;
    }

    /// <summary>
    /// The three column wrappers always pass precision 10 and scale 2, so every decimal column
    /// takes the scale &gt; 0 branch: DECIMAL(18,4) on SQL Server, DECIMAL(20,6) on MySQL and
    /// NUMBER(10,2) on Oracle.
    /// </summary>
    private static string SQLGetType(DataColumn column)
    {
        return SQLGetType(column.DataType, column.MaxLength, 10, 2);
    }

    private static string MySQLGetType(DataColumn column)
    {
        return MySQLGetType(column.DataType, column.MaxLength, 10, 2);
    }

    private static string OracleGetType(DataColumn column)
    {
        return OracleGetType(column.DataType, column.MaxLength, 10, 2);
    }

    /// <summary>
    /// Maps a .NET type name to a SQL Server column type. Strings with MaxLength -1 (no limit set)
    /// become VARCHAR(255), and other lengths are kept, so 50 gives VARCHAR(50).
    /// </summary>
    private static string SQLGetType(object type, int columnSize, int numericPrecision, int numericScale)
    {
        switch (type.ToString())
        {
            case "System.String":
                return columnSize == -1 ? "VARCHAR(" + 255.ToString() + ")" : "VARCHAR(" + columnSize + ")";
            case "System.Decimal":
                if (numericScale > 0)
                    return "DECIMAL(18,4)";
                else
                    return numericPrecision > 10 ? "BIGINT" : "INT";
            case "System.Double":
                return "DECIMAL(18,4)";
            case "System.Single":
                return "DECIMAL(18,4)";
            case "System.Int64":
                return "BIGINT";
            case "System.Int32":
                return "INT";
            case "System.Int16":
                return "INT";
            case "System.Bit":
                return "BIT";
            case "System.Boolean":
                return "BIT";
            case "System.DateTime":
                return "DATETIME";
            case "System.TimeSpan":
                return "Time(7)";
            default:
                // Unlisted types such as System.Guid return "System.Guid not implemented.", and
                // that text is inserted into the CREATE TABLE as the column type.
                return type + " not implemented.";
        }
    }

    /// <summary>
    /// MySQL mapping: it matches the SQL Server one except for wider decimals, DOUBLE and FLOAT for
    /// floating types, and no Boolean case, so booleans fall to the default text.
    /// </summary>
    private static string MySQLGetType(object type, int columnSize, int numericPrecision, int numericScale)
    {
        switch (type.ToString())
        {
            case "System.String":
                return columnSize == -1 ? "VARCHAR(" + 255.ToString() + ")" : "VARCHAR(" + columnSize + ")";
            case "System.Decimal":
                if (numericScale > 0)
                    return "DECIMAL(20,6)";
                else
                    return numericPrecision > 10 ? "BIGINT" : "INT";
            case "System.Double":
                return "DOUBLE";
            case "System.Single":
                return "FLOAT";
            case "System.Int64":
                return "BIGINT";
            case "System.Int32":
                return "INT";
            case "System.Int16":
                return "INT";
            case "System.DateTime":
                return "DATETIME";
            case "System.TimeSpan":
                return "Time(7)";
            default:
                return type + " not implemented.";
        }
    }
    /// <summary>
    /// Oracle mapping: strings of unknown or zero length get VARCHAR2(255), lengths above 4000
    /// become CLOB (so 5000 gives CLOB), and other lengths are kept; precision decides NUMBER sizes
    /// for integers and decimals.
    /// </summary>
    private static string OracleGetType(object type, int columnSize, int numericPrecision, int numericScale)
    {
        switch (type.ToString())
        {
            case "System.String":
                if (columnSize <= 0)
                    return "VARCHAR2(255)";
                else if (columnSize > 4000)
                    return "CLOB";
                else
                    return $"VARCHAR2({columnSize})";

            case "System.Decimal":
                if (numericScale > 0)
                {
                    return $"NUMBER({numericPrecision},{numericScale})";
                }
                return numericPrecision > 10 ? "NUMBER(19)" : $"NUMBER({numericPrecision})";

            case "System.Double":
                return "BINARY_DOUBLE";

            case "System.Single":
                return "BINARY_FLOAT";

            case "System.Int64":
                return "NUMBER(19)";

            case "System.Int32":
                return "NUMBER(10)";

            case "System.Int16":
                return "NUMBER(5)";

            case "System.DateTime":
                return "TIMESTAMP";

            case "System.TimeSpan":
                return "INTERVAL DAY TO SECOND";

            default:
                return type + " not implemented.";
        }
    }

    /// <summary>
    /// Decides how BulkInsertMySQL passes a value: true means it goes as a parameter, false means
    /// its text is written inline. Only the numeric types listed return false; strings, times and
    /// every unlisted type return true.
    /// </summary>
    private static bool MySQLQuotes(string Type)
    {
        switch (Type)
        {
            case "System.String":
                return true;
            case "System.Decimal":
                return false;
            case "System.Double":
                return false;
            case "System.Single":
                return false;
            case "System.Int64":
                return false;
            case "System.Int16":
                return false;
            case "System.Int32":
                return false;
            case "System.DateTime":
                return true;
            case "System.TimeSpan":
                return true;
            default:
                return true;
        }
    }

    /// <summary>
    /// Doubles each single quote so the value can sit inside a quoted SQL literal, e.g. O'Neil
    /// becomes O''Neil.
    /// </summary>
    private static string CheckForQuote(string Value)
    {
        if (Value.Contains("'"))
        {
            Value = Value.Replace("'", "''");
        }

        return Value;
    }

    /// <summary>
    /// Renders one DataRow as the comma-separated contents of a VALUES tuple, walking the row's
    /// columns in DataTable order so they line up with the INSERT column list.
    /// </summary>
    private static string CreateMySQLMDSValueStatement(ViewInfo viewInfo, DataRow dataRow, int rowIndex,
      MySqlCommand command)
    {
        string mdsSelectStatement = "";

        for (int i = 0; i <= dataRow.ItemArray.Length - 1; i++)
        {
            // DateTime values are written as 'yyyy-MM-dd HH:mm:ss' literals; a value that does not
            // parse, such as DBNull whose text is empty, becomes null.
            if (dataRow.Table.Columns[i].DataType.ToString() == "System.DateTime")
            {
                try
                {
                    DateTime date = DateTime.Parse(dataRow[i].ToString());
                    mdsSelectStatement = mdsSelectStatement + "'" + CheckForQuote(date
                      .ToString("yyyy-MM-dd HH:mm:ss")) + "',";
                }
                catch (Exception)
                {
                    mdsSelectStatement += "null,";
                }
            }
            else
            {
                if (MySQLQuotes(dataRow.Table.Columns[i].DataType.ToString()))
                {
                    if (dataRow[i] == null)
                    {
                        mdsSelectStatement += "null,";
                        continue;
                    }

                    // Parameter names combine row and column, so row 3, column 1 gives @p3_1; the
                    // value is added as its string form.
                    var parameterName = "@p" + rowIndex + "_" + i;
                    command.Parameters.AddWithValue(parameterName, dataRow[i].ToString());
                    mdsSelectStatement = mdsSelectStatement + parameterName + ",";
                }
                else
                {
                    // Inline numeric values become null for DBNull and otherwise their ToString
                    // text, with quotes doubled.
                    if (dataRow[i] is DBNull)
                    {
                        mdsSelectStatement += "null,";
                    }
                    else
                    {
                        mdsSelectStatement = mdsSelectStatement + CheckForQuote(dataRow[i].ToString()) + ",";
                    }
                }
            }
        }

        return mdsSelectStatement.TrimEnd(",".ToCharArray());
    }
}
