/*
 * Runs SQL text through an HTTP service and turns the JSON reply into a DataTable. Each query is
 * posted as a one-element JSON array, and the "rows" array of the reply becomes the table's rows.
 * Column types come from one of two places. When the report turns on both advanced query and
 * auto-detect, they come from a second pg_typeof probe query, cached per cleaned query text.
 * Otherwise, or for columns the probe cannot resolve, they come from the report's field metadata,
 * and anything still unresolved is a string. Error replies, including HTML pages, are reduced to a
 * short message, sent to the LogApplication callback and rethrown as InvalidOperationException.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Newtonsoft.Json;
using System.Net;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using NorvaVel.Reports.Core.Models.Views;

namespace NorvaVel.Reports.Core.Models.Connections
{
    public class InterproseACE
    {
        public SqlCommand CmdFill;
        public SqlDataAdapter DAFill;
        public SqlCommand CmdFillSummary;
        public SqlDataAdapter DAFillSummary;
        /// <summary>
        /// Close closes and disposes this connection, so it has to be assigned before Close is
        /// called.
        /// </summary>
        public SqlConnection Connection;
        private string m_Database;
        private string m_Server;
        private string m_UserName;
        private string m_Password;
        private bool m_Trusted;
        private string m_ConnectionString;
        private string m_Port;
        private string m_DSN;
        private bool m_PrefixSchema;
        private bool m_TLSSSL;
        private bool m_Encrypted;
        private bool m_TrustServerCertificate;
        private string m_SelectProduct;

        /// <summary>
        /// Receives the message, a numeric id and a severity text, which is null, "Warning" or
        /// "Error" in the calls here. When no callback is set, LogAce drops the message.
        /// </summary>
        public Action<string, int, string> LogApplication { get; set; }

        /// <summary>
        /// Keyed by the cleaned query text, ignoring case, and kept for the life of the instance.
        /// An entry is stored before its probe runs, so an empty or failed probe is also cached and
        /// is not repeated for the same query.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> m_AceTypeProbeCache =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Neither the constructor nor Open does any network work; the first request happens inside
        /// Fill.
        /// </summary>
        public InterproseACE(){ }
        public void Open() { }
        /// <summary>
        /// The data request runs first and the optional type probe second, so one Fill can make two
        /// HTTP calls. Column names and order come only from the first row's properties. Every row
        /// is then filled by position, so later rows must list their properties in that same order.
        /// An empty rows array yields a table with no columns and no rows.
        /// </summary>
        public DataTable Fill(string Query, ViewInfo CurrentReport)
        {
            var resultDeserialized = ReturnAceRows(AceStandardQuery(Query), Query);
            DataTable table = new DataTable();
            Dictionary<string, string> aceTypeProbeColumns = null;
            // All three conditions must hold; a null report always takes the report-field path
            // with no probe.
            bool useAceTypeProbe = CurrentReport != null && CurrentReport.UseAdvancedQuery && CurrentReport.AutoDetectAceDataTypes;
            if (useAceTypeProbe)
            {
                aceTypeProbeColumns = ResolveAceTypeProbeColumnTypes(Query);
            }
            foreach (var line in resultDeserialized.Children())
            {
                foreach (JProperty item in line.Children().OfType<JProperty>())
                {
                    // Adding a second column with a name already in the table makes
                    // DataColumnCollection throw DuplicateNameException, which stops Fill.
                    table.Columns.Add(item.Name, ResolveAceColumnDType(item.Name, CurrentReport, aceTypeProbeColumns, useAceTypeProbe));
                }
                //loop only once
                break;
            }

            foreach (var line in resultDeserialized.Children())
            {
                DataRow r = table.NewRow();
                int i = 0;
                foreach (JProperty item in line.Children().OfType<JProperty>())
                {
                    try
                    {
                        // CleanValue hands back a string, DBNull or bool, and the typed column
                        // converts a string on assignment. Any exception here is caught, such as a
                        // failed conversion or a property beyond the column count. The cell then
                        // keeps its DBNull default and the row is still added.
                        r[i] = CleanValue(item.First.Value<string>(), table.Columns[i].DataType.ToString());
                    }
                    catch (Exception ex) { }
                    i++;
                }
                table.Rows.Add(r);
            }

            return table;
        }

        /// <summary>
        /// Without a report every column is added with no type, which makes it a string column.
        /// CleanValue therefore returns each value unchanged, and the cell holds the raw JSON text.
        /// </summary>
        public DataTable Fill(string Query)
        {
            var resultDeserialized = ReturnAceRows(AceStandardQuery(Query), Query);
            DataTable table = new DataTable();
            foreach (var line in resultDeserialized.Children())
            {
                foreach (JProperty item in line.Children().OfType<JProperty>())
                {
                    table.Columns.Add(item.Name);
                }
                //loop only once
                break;
            }

            foreach (var line in resultDeserialized.Children())
            {
                DataRow r = table.NewRow();
                int i = 0;
                foreach (JProperty item in line.Children().OfType<JProperty>())
                {
                    try
                    {
                        r[i] = CleanValue(item.First.Value<string>(), table.Columns[i].DataType.ToString());
                    }
                    catch (Exception ex) { }
                    i++;
                }
                table.Rows.Add(r);
            }
            return table;
        }

        /// <summary>
        /// Builds the request body from SelectProduct and the query and posts it to Server. The
        /// connection properties go into the query string. A successful reply goes through
        /// DeserializeAceStandardQueryResponse, whose own InvalidOperationException passes through
        /// untouched because only WebException is caught here.
        /// </summary>
        private object AceStandardQuery(string Query)
        {
            AceParameter a = new AceParameter() { name = SelectProduct, value = Query };
            // With SelectProduct "P" and Query "SELECT 1" the body is an indented array holding
            // one object, name "P" and value "SELECT 1".
            string json = "[" + JsonConvert.SerializeObject(a, Formatting.Indented) + "]";
            var Service_URL = Server;
            try
            {
                using (var client = new TimeoutWebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                    // Password is sent as identifier, UserName as apiKey and DSN as customerID,
                    // with type=CUSTOM and generate=true fixed.
                    var responseString = client.UploadString(Service_URL + "?" + "identifier=" + Password + "&apiKey=" + UserName + "&customerID=" + DSN + "&type=CUSTOM" + "&generate=true", "POST", json);

                    return DeserializeAceStandardQueryResponse(responseString, Query);
                }
            }
            catch (WebException webex)
            {
                var responseText = ReadAceWebExceptionResponse(webex);
                if (!string.IsNullOrWhiteSpace(responseText))
                {
                    var responseMessage = ReturnAceNonJsonResponseMessage(responseText);
                    LogAce("ACE query error returned HTTP response. " + responseMessage + ". Response preview: " + ReturnAceLogPreview(responseText), 64226, "Error");
                    throw new InvalidOperationException("ACE query error. " + responseMessage, webex);
                }

                LogAce("ACE query web request failed without a response body. Error: " + webex.Message, 64227, "Error");
                throw new InvalidOperationException("ACE query error. " + webex.Message, webex);
            }
        }

        /// <summary>
        /// The reply must be a JSON object that has a "rows" member. A top-level JSON array passes
        /// DeserializeAceStandardQueryResponse, but the as-cast turns it into null here, so it ends
        /// in the same exception.
        /// </summary>
        private static JToken ReturnAceRows(object resultDeserialized, string query)
        {
            JToken rows = (resultDeserialized as JObject)?["rows"];

            if (rows == null)
            {
                throw new InvalidOperationException(
                    "ACE query error. ACE response did not include a rows collection.");
            }

            return rows;
        }

        /// <summary>
        /// The checks run from cheapest to dearest: an empty reply, then a first character that
        /// cannot start JSON, as with an HTML page, then a full parse. An untyped DeserializeObject
        /// yields a JObject or JArray, which is returned as object.
        /// </summary>
        private object DeserializeAceStandardQueryResponse(string responseFromServer, string query)
        {
            if (string.IsNullOrWhiteSpace(responseFromServer))
            {
                LogAce("ACE query returned an empty response.", 64224, "Error");
                throw new InvalidOperationException("ACE query error. ACE returned an empty response.");
            }

            // Only leading whitespace is ignored, so a reply such as "  {...}" still counts as
            // JSON.
            var trimmedResponse = responseFromServer.TrimStart();
            if (!trimmedResponse.StartsWith("{") && !trimmedResponse.StartsWith("["))
            {
                var responseMessage = ReturnAceNonJsonResponseMessage(responseFromServer);
                LogAce("ACE query returned non-JSON response. " + responseMessage + ". Response preview: " + ReturnAceLogPreview(responseFromServer), 64224, "Error");
                throw new InvalidOperationException("ACE query error. " + responseMessage);
            }

            try
            {
                return JsonConvert.DeserializeObject(responseFromServer);
            }
            catch (JsonException jsonEx)
            {
                LogAce("ACE query returned malformed JSON. Error: " + jsonEx.Message + ". Response preview: " + ReturnAceLogPreview(responseFromServer), 64225, "Error");
                throw new InvalidOperationException(
                    "ACE query error. ACE returned malformed JSON: " + jsonEx.Message,
                    jsonEx);
            }
        }

        /// <summary>
        /// Single logging entry point, so every message goes through the optional LogApplication
        /// callback.
        /// </summary>
        private void LogAce(string message, int errorId, string errorType = null)
        {
            LogApplication?.Invoke(message, errorId, errorType);
        }

        /// <summary>
        /// The probe result wins when it has a usable type for the column. Otherwise a warning is
        /// logged and the report field metadata decides, which itself falls back to string.
        /// </summary>
        private Type ResolveAceColumnDType(string columnName, ViewInfo currentReport, Dictionary<string, string> aceTypeProbeColumns, bool useAceTypeProbe)
        {
            if (useAceTypeProbe)
            {
                Type aceType = ReturnAceTypeProbeColumnDType(columnName, aceTypeProbeColumns);
                if (aceType != null)
                {
                    LogAce($"ACE datatype auto-detect resolved column '{columnName}' as '{aceType.Name}'.", 64221);
                    return aceType;
                }

                LogAce("ACE datatype auto-detect could not resolve column '" + columnName + "'. Falling back to report field datatype lookup.", 64222, "Warning");
            }

            return ReturnColumnDType(columnName, currentReport);
        }

        /// <summary>
        /// Runs only when Fill has turned the probe on. It cleans the query, parses its top-level
        /// select list, wraps the query in a pg_typeof probe and maps each output alias to a type
        /// name. The dictionary returned is the same instance held in the cache, so repeat calls
        /// for the same query share it.
        /// </summary>
        private Dictionary<string, string> ResolveAceTypeProbeColumnTypes(string query)
        {
            var cleanQuery = CleanAceQueryForTypeProbe(query);
            if (string.IsNullOrWhiteSpace(cleanQuery))
            {
                // A blank query is answered with an empty map and is not cached.
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            if (m_AceTypeProbeCache.TryGetValue(cleanQuery, out var cachedTypes))
            {
                return cachedTypes;
            }

            var aceTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            m_AceTypeProbeCache[cleanQuery] = aceTypes;

            try
            {
                var selectColumns = ParseAceSelectColumns(cleanQuery);
                if (selectColumns.Count == 0)
                {
                    LogAce("ACE datatype auto-detect skipped pg_typeof probe because no SELECT columns were parsed.", 64228, "Warning");
                    return aceTypes;
                }

                var probeQuery = BuildAceTypeProbeQuery(cleanQuery, selectColumns);
                LogAce($"ACE datatype auto-detect running pg_typeof probe for {selectColumns.Count} columns.", 64220);
                var resultDeserialized = AceStandardQuery(probeQuery);
                // Only the first row of the probe result is read: each property name is an output
                // alias and its value is the pg_typeof text.
                var row = (resultDeserialized as JObject)?["rows"]?.Children().OfType<JObject>().FirstOrDefault();
                if (row == null)
                {
                    LogAce("ACE datatype auto-detect pg_typeof probe returned no rows.", 64223, "Warning");
                    return aceTypes;
                }

                foreach (var property in row.Properties())
                {
                    // Null or blank type names are skipped, so those columns fall back to report
                    // metadata.
                    string value = property.Value?.Value<string>() ?? "";
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        aceTypes[property.Name] = value;
                    }
                }
            }
            catch (Exception ex)
            {
                LogAce("ACE datatype auto-detect pg_typeof probe failed. Error: " + ex.Message, 64223, "Warning");
            }

            return aceTypes;
        }

        /// <summary>
        /// The map's comparer already ignores case. A second lookup with delimiters and a trailing
        /// comma removed covers column names such as "\"Total\"".
        /// </summary>
        private static Type ReturnAceTypeProbeColumnDType(string columnName, Dictionary<string, string> aceTypeProbeColumns)
        {
            if (aceTypeProbeColumns == null || aceTypeProbeColumns.Count == 0)
            {
                return null;
            }

            if (!aceTypeProbeColumns.TryGetValue(columnName, out var typeName))
            {
                var cleanColumnName = CleanAceIdentifier(columnName);
                aceTypeProbeColumns.TryGetValue(cleanColumnName, out typeName);
            }

            if (string.IsNullOrWhiteSpace(typeName))
            {
                return null;
            }

            return ReturnAceDataTypeNameDType(typeName);
        }

        /// <summary>
        /// Whitespace is collapsed and the name lower-cased before matching, so "Double  Precision"
        /// matches "double precision". Examples: "timestamp without time zone" contains "timestamp"
        /// and gives DateTime, "time with time zone" starts with "time" and gives DateTime, "int8"
        /// gives decimal, and "character varying" falls through to string.
        /// </summary>
        private static Type ReturnAceDataTypeNameDType(string typeName)
        {
            var cleanTypeName = Regex.Replace(typeName ?? "", @"\s+", " ").Trim().ToLowerInvariant();
            if (cleanTypeName == "")
            {
                return typeof(string);
            }

            if (cleanTypeName.Contains("timestamp") || cleanTypeName == "date" || cleanTypeName.StartsWith("time"))
            {
                return typeof(DateTime);
            }

            if (cleanTypeName == "boolean" || cleanTypeName == "bool")
            {
                return typeof(bool);
            }

            if (cleanTypeName == "integer" || cleanTypeName == "int" || cleanTypeName == "int4" ||
                cleanTypeName == "smallint" || cleanTypeName == "int2")
            {
                return typeof(int);
            }

            if (cleanTypeName == "bigint" || cleanTypeName == "int8" ||
                cleanTypeName.Contains("numeric") || cleanTypeName.Contains("decimal") ||
                cleanTypeName == "money" || cleanTypeName == "double precision" ||
                cleanTypeName == "real" || cleanTypeName == "float4" || cleanTypeName == "float8")
            {
                return typeof(decimal);
            }

            return typeof(string);
        }

        /// <summary>
        /// Wraps the cleaned query in a CTE named vdm_dtype_probe and asks pg_typeof for the type
        /// of each column, read through a one-row scalar subquery. For columns id and Total the
        /// result is WITH vdm_dtype_probe AS (...) SELECT pg_typeof((SELECT q."id" FROM
        /// vdm_dtype_probe q LIMIT 1))::text AS "id", followed by the same for "total" AS "Total".
        /// </summary>
        private static string BuildAceTypeProbeQuery(string query, List<AceSelectColumnInfo> selectColumns)
        {
            var projectedColumns = new List<string>();
            foreach (var selectColumn in selectColumns)
            {
                // A column missing either name cannot be referenced or aliased, so it is left out
                // of the probe.
                if (string.IsNullOrWhiteSpace(selectColumn.OutputName) || string.IsNullOrWhiteSpace(selectColumn.ProbeColumnName))
                {
                    continue;
                }

                projectedColumns.Add(
                    "pg_typeof((SELECT q." + QuotePostgresIdentifier(selectColumn.ProbeColumnName) +
                    " FROM vdm_dtype_probe q LIMIT 1))::text AS " + QuotePostgresIdentifier(selectColumn.OutputName));
            }

            if (projectedColumns.Count == 0)
            {
                throw new InvalidOperationException("No selectable columns were available for the ACE datatype probe.");
            }

            return "WITH vdm_dtype_probe AS (" + query + ") SELECT " + string.Join(", ", projectedColumns);
        }

        /// <summary>
        /// Doubles each embedded double quote and wraps the result in double quotes, so a"b becomes
        /// "a""b"; null becomes "".
        /// </summary>
        private static string QuotePostgresIdentifier(string identifier)
        {
            return "\"" + (identifier ?? "").Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Keeps only the text before the first whole word MQN_As (any case) and strips trailing
        /// semicolons, so the query can sit inside the CTE parentheses. For example, "SELECT a FROM
        /// t;; " is trimmed to "SELECT a FROM t;;" and then to "SELECT a FROM t".
        /// </summary>
        private static string CleanAceQueryForTypeProbe(string query)
        {
            string cleanQuery = (query ?? "").Trim();
            var asMarker = Regex.Match(cleanQuery, @"(?is)\bMQN_As\b");
            if (asMarker.Success)
            {
                cleanQuery = cleanQuery.Substring(0, asMarker.Index).TrimEnd();
            }

            while (cleanQuery.EndsWith(";"))
            {
                cleanQuery = cleanQuery.Substring(0, cleanQuery.Length - 1).TrimEnd();
            }

            return cleanQuery;
        }

        /// <summary>
        /// Takes the list between the first top-level SELECT and the next top-level FROM, then
        /// splits it on top-level commas. Items with no AS alias that are also not a plain,
        /// possibly qualified, column name are dropped. For example, COUNT(*) written without AS is
        /// never probed.
        /// </summary>
        private static List<AceSelectColumnInfo> ParseAceSelectColumns(string query)
        {
            var results = new List<AceSelectColumnInfo>();
            string selectList = ExtractTopLevelSelectList(query);
            if (string.IsNullOrWhiteSpace(selectList))
            {
                return results;
            }

            foreach (var selectItem in SplitTopLevelList(selectList))
            {
                var parsedColumn = ParseAceSelectColumn(selectItem);
                if (parsedColumn != null && !string.IsNullOrWhiteSpace(parsedColumn.OutputName))
                {
                    results.Add(parsedColumn);
                }
            }

            return results;
        }

        /// <summary>
        /// Unquoted names get a lower-cased ProbeColumnName, because PostgreSQL folds unquoted
        /// identifiers to lower case while the probe refers to them in quotes. Quoted names keep
        /// their case. For example, "SUM(x) AS Total" gives OutputName Total and ProbeColumnName
        /// total, and t."Amount" gives Amount for both.
        /// </summary>
        private static AceSelectColumnInfo ParseAceSelectColumn(string selectExpression)
        {
            string cleanExpression = (selectExpression ?? "").Trim();
            if (cleanExpression == "")
            {
                return null;
            }

            int asIndex = FindTopLevelAsIndex(cleanExpression);
            if (asIndex >= 0)
            {
                string expression = cleanExpression.Substring(0, asIndex).Trim();
                // Skips the two letters of AS, so everything after it, trimmed, is taken as the
                // alias.
                string rawAlias = cleanExpression.Substring(asIndex + 2).Trim();
                bool quotedAlias = IsDelimitedIdentifier(rawAlias);
                string alias = CleanAceIdentifier(rawAlias);
                return new AceSelectColumnInfo
                {
                    Expression = expression,
                    OutputName = alias,
                    ProbeColumnName = quotedAlias ? alias : alias.ToLowerInvariant()
                };
            }

            string directColumnName = ReturnAceDirectColumnOutputName(cleanExpression);
            if (!string.IsNullOrWhiteSpace(directColumnName))
            {
                var parts = SplitAceQualifiedIdentifier(cleanExpression);
                bool quotedColumn = parts.Count > 0 && IsDelimitedIdentifier(parts[parts.Count - 1]);
                return new AceSelectColumnInfo
                {
                    Expression = cleanExpression,
                    OutputName = directColumnName,
                    ProbeColumnName = quotedColumn ? directColumnName : directColumnName.ToLowerInvariant()
                };
            }

            return null;
        }

        /// <summary>
        /// Parentheses hide nested keywords. In "WITH c AS (SELECT b FROM x) SELECT a, b FROM c"
        /// the inner SELECT and FROM are at depth 1, so the result is " a, b ". The result is empty
        /// when either keyword is missing at the top level.
        /// </summary>
        private static string ExtractTopLevelSelectList(string query)
        {
            int selectIndex = FindTopLevelKeyword(query, "SELECT", 0);
            if (selectIndex < 0)
            {
                return "";
            }

            int fromIndex = FindTopLevelKeyword(query, "FROM", selectIndex + "SELECT".Length);
            if (fromIndex < 0)
            {
                return "";
            }

            return query.Substring(selectIndex + "SELECT".Length, fromIndex - (selectIndex + "SELECT".Length));
        }

        /// <summary>
        /// Splits on commas outside quotes, square brackets and parentheses. A doubled quote inside
        /// quoted text counts as an escape. For example, "a, f(b, c), 'x,y'" gives a, f(b, c) and
        /// 'x,y'. A stray ')' never drives the depth below zero, and blank items are removed at the
        /// end.
        /// </summary>
        private static List<string> SplitTopLevelList(string value)
        {
            var results = new List<string>();
            int start = 0;
            int depth = 0;
            bool inSingleQuote = false;
            bool inDoubleQuote = false;
            bool inBracket = false;

            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                char next = i + 1 < value.Length ? value[i + 1] : '\0';

                if (inSingleQuote)
                {
                    if (c == '\'' && next == '\'')
                    {
                        i++;
                        continue;
                    }
                    if (c == '\'')
                    {
                        inSingleQuote = false;
                    }
                    continue;
                }

                if (inDoubleQuote)
                {
                    if (c == '"' && next == '"')
                    {
                        i++;
                        continue;
                    }
                    if (c == '"')
                    {
                        inDoubleQuote = false;
                    }
                    continue;
                }

                if (inBracket)
                {
                    if (c == ']')
                    {
                        inBracket = false;
                    }
                    continue;
                }

                if (c == '\'')
                {
                    inSingleQuote = true;
                    continue;
                }
                if (c == '"')
                {
                    inDoubleQuote = true;
                    continue;
                }
                if (c == '[')
                {
                    inBracket = true;
                    continue;
                }
                if (c == '(')
                {
                    depth++;
                    continue;
                }
                if (c == ')')
                {
                    if (depth > 0)
                    {
                        depth--;
                    }
                    continue;
                }

                if (c == ',' && depth == 0)
                {
                    results.Add(value.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }

            // Adds whatever follows the last comma; an empty tail is removed by the filter below.
            if (start <= value.Length)
            {
                results.Add(value.Substring(start).Trim());
            }

            return results.Where(item => !string.IsNullOrWhiteSpace(item)).ToList();
        }

        private static int FindTopLevelKeyword(string value, string keyword, int startIndex)
        {
            int depth = 0;
            bool inSingleQuote = false;
            bool inDoubleQuote = false;
            bool inLineComment = false;
            bool inBlockComment = false;

            for (int i = Math.Max(startIndex, 0); i <= value.Length - keyword.Length; i++)
            {
                char c = value[i];
                char next = i + 1 < value.Length ? value[i + 1] : '\0';

                if (inLineComment)
                {
                    if (c == '\r' || c == '\n')
                    {
                        inLineComment = false;
                    }
                    continue;
                }

                if (inBlockComment)
                {
                    if (c == '*' && next == '/')
                    {
                        inBlockComment = false;
                        i++;
                    }
                    continue;
                }

                if (inSingleQuote)
                {
                    if (c == '\'' && next == '\'')
                    {
                        i++;
                        continue;
                    }
                    if (c == '\'')
                    {
                        inSingleQuote = false;
                    }
                    continue;
                }

                if (inDoubleQuote)
                {
                    if (c == '"' && next == '"')
                    {
                        i++;
                        continue;
                    }
                    if (c == '"')
                    {
                        inDoubleQuote = false;
                    }
                    continue;
                }

                if (c == '-' && next == '-')
                {
                    inLineComment = true;
                    i++;
                    continue;
                }
                if (c == '/' && next == '*')
                {
                    inBlockComment = true;
                    i++;
                    continue;
                }
                if (c == '\'')
                {
                    inSingleQuote = true;
                    continue;
                }
                if (c == '"')
                {
                    inDoubleQuote = true;
                    continue;
                }
                if (c == '(')
                {
                    depth++;
                    continue;
                }
                if (c == ')')
                {
                    if (depth > 0)
                    {
                        depth--;
                    }
                    continue;
                }

                if (depth == 0 && string.Compare(value, i, keyword, 0, keyword.Length, true) == 0 &&
                    IsWordBoundary(value, i - 1) && IsWordBoundary(value, i + keyword.Length))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns the first standalone AS outside quotes and parentheses, so in "CAST(x AS int) AS
        /// y" the inner AS is skipped and the outer one is found. An alias written without AS is
        /// not found here, and -1 sends the item down the plain-column path.
        /// </summary>
        private static int FindTopLevelAsIndex(string value)
        {
            int depth = 0;
            bool inSingleQuote = false;
            bool inDoubleQuote = false;

            for (int i = 0; i <= value.Length - 2; i++)
            {
                char c = value[i];
                char next = i + 1 < value.Length ? value[i + 1] : '\0';

                if (inSingleQuote)
                {
                    if (c == '\'' && next == '\'')
                    {
                        i++;
                        continue;
                    }
                    if (c == '\'')
                    {
                        inSingleQuote = false;
                    }
                    continue;
                }

                if (inDoubleQuote)
                {
                    if (c == '"' && next == '"')
                    {
                        i++;
                        continue;
                    }
                    if (c == '"')
                    {
                        inDoubleQuote = false;
                    }
                    continue;
                }

                if (c == '\'')
                {
                    inSingleQuote = true;
                    continue;
                }
                if (c == '"')
                {
                    inDoubleQuote = true;
                    continue;
                }
                if (c == '(')
                {
                    depth++;
                    continue;
                }
                if (c == ')')
                {
                    if (depth > 0)
                    {
                        depth--;
                    }
                    continue;
                }

                if (depth == 0 && string.Compare(value, i, "AS", 0, 2, true) == 0 &&
                    IsWordBoundary(value, i - 1) && IsWordBoundary(value, i + 2))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Positions outside the string count as boundaries, so a keyword at the very start or end
        /// of the text still matches.
        /// </summary>
        private static bool IsWordBoundary(string value, int index)
        {
            if (index < 0 || index >= value.Length)
            {
                return true;
            }

            char c = value[index];
            return !char.IsLetterOrDigit(c) && c != '_';
        }

        /// <summary>
        /// Every dot-separated part must be a plain or delimited identifier, and the last part,
        /// cleaned, is the output name. For example, s.t."Col" gives Col, while "a + b" or "1"
        /// gives "", which marks the item as not a column.
        /// </summary>
        private static string ReturnAceDirectColumnOutputName(string expression)
        {
            var parts = SplitAceQualifiedIdentifier(expression);
            if (parts.Count == 0)
            {
                return "";
            }

            foreach (var part in parts)
            {
                if (!IsAceIdentifierToken(part))
                {
                    return "";
                }
            }

            return CleanAceIdentifier(parts[parts.Count - 1]);
        }

        /// <summary>
        /// Splits on dots outside double quotes and square brackets and drops empty parts. For
        /// example, "a.b".c gives "a.b" and c.
        /// </summary>
        private static List<string> SplitAceQualifiedIdentifier(string value)
        {
            var results = new List<string>();
            int start = 0;
            bool inDoubleQuote = false;
            bool inBracket = false;

            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                char next = i + 1 < value.Length ? value[i + 1] : '\0';

                if (inDoubleQuote)
                {
                    if (c == '"' && next == '"')
                    {
                        i++;
                        continue;
                    }
                    if (c == '"')
                    {
                        inDoubleQuote = false;
                    }
                    continue;
                }

                if (inBracket)
                {
                    if (c == ']')
                    {
                        inBracket = false;
                    }
                    continue;
                }

                if (c == '"')
                {
                    inDoubleQuote = true;
                    continue;
                }
                if (c == '[')
                {
                    inBracket = true;
                    continue;
                }
                if (c == '.')
                {
                    results.Add(value.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }

            results.Add(value.Substring(start).Trim());
            return results.Where(part => part != "").ToList();
        }

        /// <summary>
        /// Double quotes, square brackets and backticks all count as delimiters.
        /// </summary>
        private static bool IsDelimitedIdentifier(string value)
        {
            string cleanValue = (value ?? "").Trim();
            return (cleanValue.StartsWith("\"") && cleanValue.EndsWith("\"")) ||
                   (cleanValue.StartsWith("[") && cleanValue.EndsWith("]")) ||
                   (cleanValue.StartsWith("`") && cleanValue.EndsWith("`"));
        }

        /// <summary>
        /// A plain identifier starts with a letter or underscore and may contain letters, digits,
        /// underscores and $.
        /// </summary>
        private static bool IsAceIdentifierToken(string value)
        {
            string cleanValue = (value ?? "").Trim();
            return IsDelimitedIdentifier(cleanValue) || Regex.IsMatch(cleanValue, @"^[A-Za-z_][A-Za-z0-9_$]*$");
        }

        /// <summary>
        /// Removes a trailing comma, then one pair of outer delimiters, then turns doubled double
        /// quotes into single ones. For example, "My ""Col""" becomes My "Col".
        /// </summary>
        private static string CleanAceIdentifier(string value)
        {
            string cleanValue = (value ?? "").Trim();
            if (cleanValue.EndsWith(","))
            {
                cleanValue = cleanValue.Substring(0, cleanValue.Length - 1).TrimEnd();
            }

            if ((cleanValue.StartsWith("\"") && cleanValue.EndsWith("\"")) ||
                (cleanValue.StartsWith("[") && cleanValue.EndsWith("]")) ||
                (cleanValue.StartsWith("`") && cleanValue.EndsWith("`")))
            {
                cleanValue = cleanValue.Substring(1, cleanValue.Length - 2);
            }

            return cleanValue.Replace("\"\"", "\"");
        }

        /// <summary>
        /// Returns "" when there is no response, as on a failed connection, and also when reading
        /// the body fails. The response is disposed either way.
        /// </summary>
        private static string ReadAceWebExceptionResponse(WebException ex)
        {
            try
            {
                using (var response = ex.Response)
                {
                    if (response == null)
                    {
                        return "";
                    }

                    using (var stream = response.GetResponseStream())
                    using (var reader = new StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Builds the message from the HTML title, the first h1 when it differs from the title
        /// ignoring case, and a td with class messageBodyError. If none of these has text, a
        /// 500-character preview of the stripped page is used, and if that is also empty, a fixed
        /// sentence. For example, a title and h1 both "Error" give "Page title: Error".
        /// </summary>
        private static string ReturnAceNonJsonResponseMessage(string responseText)
        {
            var title = ReturnAceHtmlMatch(responseText, @"<title[^>]*>(.*?)</title>");
            var heading = ReturnAceHtmlMatch(responseText, @"<h1[^>]*>(.*?)</h1>");
            var bodyError = ReturnAceHtmlMatch(responseText, @"<td[^>]*class\s*=\s*['""]?messageBodyError['""]?[^>]*>(.*?)</td>");

            var messageParts = new List<string>();
            if (!string.IsNullOrWhiteSpace(title))
            {
                messageParts.Add("Page title: " + title);
            }
            if (!string.IsNullOrWhiteSpace(heading) && !string.Equals(heading, title, StringComparison.OrdinalIgnoreCase))
            {
                messageParts.Add("Heading: " + heading);
            }
            if (!string.IsNullOrWhiteSpace(bodyError))
            {
                messageParts.Add("Message: " + bodyError);
            }

            if (messageParts.Count == 0)
            {
                var strippedResponse = StripAceHtml(responseText);
                if (!string.IsNullOrWhiteSpace(strippedResponse))
                {
                    messageParts.Add("Response: " + ReturnAceLogPreview(strippedResponse));
                }
            }

            return messageParts.Count == 0 ? "ACE returned a non-JSON response." : string.Join(" ", messageParts);
        }

        /// <summary>
        /// Only the first match is used, and its inner text is stripped of tags and decoded.
        /// </summary>
        private static string ReturnAceHtmlMatch(string responseText, string pattern)
        {
            var match = Regex.Match(responseText ?? "", pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!match.Success)
            {
                return "";
            }

            return StripAceHtml(match.Groups[1].Value);
        }

        /// <summary>
        /// Script and style blocks are removed along with their contents before other tags are
        /// replaced by spaces, so their code never reaches the message. Entities are then decoded
        /// and whitespace collapsed. For example, "&lt;b&gt;A&amp;amp;B&lt;/b&gt;" becomes
        /// "A&amp;B".
        /// </summary>
        private static string StripAceHtml(string value)
        {
            var stripped = Regex.Replace(value ?? "", "<script[^>]*>.*?</script>", " ", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            stripped = Regex.Replace(stripped, "<style[^>]*>.*?</style>", " ", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            stripped = Regex.Replace(stripped, "<[^>]+>", " ");
            stripped = WebUtility.HtmlDecode(stripped);
            return Regex.Replace(stripped ?? "", @"\s+", " ").Trim();
        }

        /// <summary>
        /// Collapses whitespace and cuts the text to 500 characters plus "...", so a preview is at
        /// most 503 characters long.
        /// </summary>
        private static string ReturnAceLogPreview(string value)
        {
            var cleanValue = Regex.Replace(value ?? "", @"\s+", " ").Trim();
            if (cleanValue.Length > 500)
            {
                cleanValue = cleanValue.Substring(0, 500) + "...";
            }
            return cleanValue;
        }

        /// <summary>
        /// Makes two passes over the report fields. The first compares names exactly, ignoring
        /// case. The second removes underscores and spaces from the report field name only, so
        /// field "Order_Date" matches column "ORDERDATE". A matching field whose table or field
        /// record cannot be found is skipped and the search goes on. With no match the type is
        /// string.
        /// </summary>
        private static Type ReturnColumnDType(string Name, ViewInfo CurrentReport)
        {
            if (CurrentReport == null || CurrentReport.ReportFields == null)
            {
                return typeof(string);
            }

            for (int i = 0; i < CurrentReport.ReportFields.Count; i++)
            {
                if (CurrentReport.ReportFields[i].Field.ToUpper() == Name.ToUpper())
                {
                    // The report field's DBTable() names the table whose field record holds
                    // DataTypeIndex.
                    var field = ReturnField(CurrentReport, ReturnTable(CurrentReport, CurrentReport.ReportFields[i].DBTable()), CurrentReport.ReportFields[i].Field);
                    if (field != null)
                    {
                        switch (field.DataTypeIndex)
                        {
                            case 1: return typeof(string);
                            case 2: return typeof(DateTime);
                            case 3: return typeof(int);
                            case 5: return typeof(string);
                            case 6: return typeof(DateTime);
                            case 7: return typeof(bool);
                            case 26: return typeof(decimal);
                            default: return typeof(string);
                        }
                    }
                }
            }
            for (int i = 0; i < CurrentReport.ReportFields.Count; i++)
            {
                //remove all underscore and spaces. 
                if (CurrentReport.ReportFields[i].Field.Replace("_", "").Replace(" ", "").ToUpper() == Name.ToUpper())
                {
                    var field = ReturnField(CurrentReport, ReturnTable(CurrentReport, CurrentReport.ReportFields[i].DBTable()), CurrentReport.ReportFields[i].Field);
                    if (field != null)
                    {
                        switch (field.DataTypeIndex)
                        {
                            case 1: return typeof(string);
                            case 2: return typeof(DateTime);
                            case 3: return typeof(decimal);
                            case 5: return typeof(string);
                            case 6: return typeof(DateTime);
                            case 7: return typeof(bool);
                            case 26: return typeof(decimal);
                            default: return typeof(string);
                        }
                    }
                }

            }

            return typeof(string);
        }

        /// <summary>
        /// Chooses the branch by the column type's full name. For DateTime, Decimal and Int32 it
        /// returns text, and assignment to the DataRow converts it. Empty text becomes DBNull in
        /// every branch except String. Decimal removes $ and %, and Int32 removes only $. For
        /// example, "$12.50" becomes "12.50" for a decimal column.
        /// </summary>
        private static object CleanValue(string Value, string DType)
        {
            switch (DType)
            {
                case @"System.String":
                    return Value;
                case @"System.DateTime":
                    if (Value == "")
                    {
                        return DBNull.Value;
                    }
                    else 
                    {
                        return Value;
                    }
                case @"System.Decimal":
                    Value = Value.Replace("$", "");
                    Value = Value.Replace("%", "");
                    if (Value == "")
                    {
                        return DBNull.Value;
                    }
                    else 
                    {
                        return Value;
                    }
                case @"System.Int32":
                    Value = Value.Replace("$", "");
                    if (Value == "")
                    {
                        return DBNull.Value;
                    }
                    else
                    {
                        return Value;
                    }
                case @"System.Boolean":
                    if (Value == "")
                    {
                        return DBNull.Value;
                    }
                    // The text is trimmed and upper-cased, so " yes " is true. Any unrecognised
                    // text, such as "maybe", gives false instead of null.
                    switch (Value.Trim().ToUpperInvariant())
                    {
                        case "TRUE":
                        case "YES":
                        case "1":
                        case "T":
                        case "Y":
                            return true;
                        case "FALSE":
                        case "NO":
                        case "0":
                        case "F":
                        case "N":
                            return false;
                        default:
                            return false;
                    }
                
                default:
                    return Value;
            }

        }
        /// <summary>
        /// Compares table names exactly, case included, and returns null when no table matches.
        /// </summary>
        private static NorvaVel.Reports.Core.Models.Tables.Table ReturnTable(ViewInfo Report, string TableName)
        {
            for (int i = 0; i <= Report.ReportTables.Count - 1; i++)
            {
                if (Report.ReportTables[i].TableName == TableName)
                {
                    return Report.ReportTables[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null when the table or its field list is missing or when no field name matches
        /// exactly, case included.
        /// </summary>
        private static NorvaVel.Reports.Core.Models.Tables.Field ReturnField(ViewInfo report, NorvaVel.Reports.Core.Models.Tables.Table table, string FieldName)
        {
            if (table == null)
            {
                return null;
            }

            if (table.Fields == null)
            {
                return null;
            }

            for (int i = 0; i <= table.Fields.Count - 1; i++)
            {
                if (table.Fields[i].FieldName == FieldName)
                {
                    return table.Fields[i];
                }
            }
            return null;
        }

        /// <summary>
        /// The connection is disposed whether or not it was open.
        /// </summary>
        public void Close()
        {
            if (Connection.State == System.Data.ConnectionState.Open)
            {
                Connection.Close();
            }
            Connection.Dispose();

        }

        public bool TLSSSL
        {
            get { return m_TLSSSL; }
            set { m_TLSSSL = value; }
        }

        public bool PrefixSchema
        {
            get { return m_PrefixSchema; }
            set { m_PrefixSchema = value; }
        }

        /// <summary>
        /// Sent as the customerID query parameter of every request.
        /// </summary>
        public string DSN
        {
            get { return m_DSN; }
            set { m_DSN = value; }
        }
        public string Port
        {
            get { return m_Port; }
            set { m_Port = value; }
        }
        public string ConnectionString
        {
            get { return m_ConnectionString; }
            set { m_ConnectionString = value; }
        }
        public bool Trusted
        {
            get { return m_Trusted; }
            set { m_Trusted = value; }
        }
        public bool Encrypted
        {
            get { return m_Encrypted; }
            set { m_Encrypted = value; }
        }

        public bool TrustServerCertificate
        {
            get { return m_TrustServerCertificate; }
            set { m_TrustServerCertificate = value; }
        }

        /// <summary>
        /// Sent as the identifier query parameter of every request.
        /// </summary>
        public string Password
        {
            get { return m_Password; }
            set { m_Password = value; }
        }
        /// <summary>
        /// Sent as the apiKey query parameter of every request.
        /// </summary>
        public string UserName
        {
            get { return m_UserName; }
            set { m_UserName = value; }
        }
        /// <summary>
        /// Used as the base URL, and the request's query string is appended directly to it.
        /// </summary>
        public string Server
        {
            get { return m_Server; }
            set { m_Server = value; }
        }
        public string Database
        {
            get { return m_Database; }
            set { m_Database = value; }
        }
        /// <summary>
        /// Becomes the name member of the posted parameter object.
        /// </summary>
        public string SelectProduct
        {
            get { return m_SelectProduct; }
            set { m_SelectProduct = value; }
        }

        /// <summary>
        /// Its lower-case property names set the JSON keys name and value in the request body.
        /// </summary>
        public class AceParameter
        {
            public string name { get; set; }
            public string value { get; set; }
        }

        /// <summary>
        /// OutputName is the alias in the probe result and the key Fill looks up. ProbeColumnName
        /// is the name used to reference the column inside the vdm_dtype_probe CTE.
        /// </summary>
        private class AceSelectColumnInfo
        {
            public string Expression { get; set; }
            public string OutputName { get; set; }
            public string ProbeColumnName { get; set; }
        }
    }
}
