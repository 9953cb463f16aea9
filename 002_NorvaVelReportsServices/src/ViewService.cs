/*
 * Builds report view definitions and SQL filter text for a reporting service. GetView loads a
 * stored report by name, decodes its definition into a ViewInfo and, when asked, passes its
 * parameters to GetDynamicDefaults. That method fills in reserved words, the parameter the user
 * just changed and cached values, then runs each default query through the query service.
 * ReturnSubNodeStatement turns a tree of filter nodes into bracketed condition text, recursing
 * over child nodes and asking GetNodeStatement for each node's condition. The current user id is
 * read once from the HTTP context in the constructor and reused during reserved-word replacement.
 */
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Database.Entities;
using NorvaVel.Reports.Core.Models;
using Tables = NorvaVel.Reports.Core.Models.Tables;
using NorvaVel.Reports.Core.Models.Views;
using NorvaVel.Reports.Core.Models.TreeList;
using NorvaVel.Reports.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.VisualBasic;

using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections;
using System.Dynamic;

using System.Linq.Dynamic.Core;
using System.Reflection;
using System.Data;
using System.Diagnostics;
using System.Security.Claims;
using System.Globalization;
using DevExpress.XtraRichEdit;
using DevExpress.XtraReports.UI;
using System.Text.RegularExpressions;

namespace NorvaVel.Reports.Services
{
    public partial class ViewService : IView
    {
        /// <summary>
        /// Source of the Reports table that GetView searches by report name.
        /// </summary>
        private readonly WebReportsDatabaseContext databaseContext;
        private readonly ILogger<ViewService> logger;
        private readonly IHttpContextAccessor httpContext;
        private readonly UserManager<IdentityUser> userManager;
        private readonly RoleManager<IdentityRole> roleManager;
        private readonly IConnectionProfileService connectionProfileService;
        /// <summary>
        /// Runs the dynamic default queries against the connection given by ConID.
        /// </summary>
        private readonly IQueryService queryService;
        /// <summary>
        /// Id from the NameIdentifier claim of the request that built this instance, or null when
        /// there is no HTTP context or user; later passed to reserved-word replacement.
        /// </summary>
        private string currentUserId;

        public ViewService(WebReportsDatabaseContext databaseContext,
        ILogger<ViewService> logger,
        UserManager<IdentityUser> userManager,
        RoleManager<IdentityRole> roleManager,
        IConnectionProfileService connectionProfileService,
        IQueryService queryService,
        IHttpContextAccessor httpContext
        )
        {
            this.databaseContext = databaseContext;
            this.logger = logger;
            this.httpContext = httpContext;
            this.userManager = userManager;
            this.queryService = queryService;
            this.roleManager = roleManager;
            this.connectionProfileService = connectionProfileService;
            // Read once here, so every later call on this instance uses this user's id even if the
            // context changes afterwards.
            currentUserId = httpContext?.HttpContext?.User?.FindFirstValue(ClaimTypes.NameIdentifier);
        }

        #region Views

        public string UpdateView(ViewInfo viewInfo)
        {
            string returnMessage = "Success";

            return returnMessage;
        }

        public string InsertView(ViewInfo viewInfo)
        {
            string returnMessage = "Success";

            return returnMessage;
        }

        public string DeleteView(string viewName)
        {
            string returnMessage = "Success";

            return returnMessage;
        }

        private List<Parameter> GetDynamicDefaults(
            List<Parameter> parameters,
            string ConID,
            Parameter parameterViewModel = null,
            IEnumerable<Parameter> cached = null)
        {
            parameters.OrderBy(p => p.Order).ToList();

            // Stays an empty Parameter unless a parameter's normalised key matches
            // parameterViewModel.Name below.
            Parameter parameterViewModelParam = new Parameter();

            // Finds which parameter the caller's changed value belongs to. Keys are Name, Type and
            // Order with '?', '_' and spaces removed, joined by '_'. For example, Name "?Start
            // Date?", Type "Value" and Order 2 give "StartDate_Value_2". If several parameters
            // match, the last one wins.
            if (parameterViewModel != null)
            {
                foreach (Parameter parameter in parameters)
                {
                    string parameterName = parameter.Name.Replace("?", "").Replace("_", "").Replace(" ", "").Trim().Trim();
                    string parameterType = parameter.Type.Replace("?", "").Replace("_", "").Replace(" ", "").Trim().Trim();

                    string parameterViewModelName = $"{parameterName}_{parameterType}_{parameter.Order}";

                    if (parameterViewModel.Name == parameterViewModelName)
                    {
                        parameterViewModelParam = parameter;
                    }
                }
            }

            // Only parameters flagged DynamicDefaultValue are reloaded; their DefaultValue holds
            // query text, not a value.
            foreach (Parameter parameter in parameters)
            {
                if (parameter.DynamicDefaultValue)
                {
                    bool load = true;

                    // When a changed parameter is given, only defaults whose query text mentions
                    // that parameter's name are re-run, so other defaults keep their current
                    // values.
                    if (parameterViewModel != null)
                    {
                        if (!parameter.DefaultValue.Contains(parameterViewModelParam.Name))
                        {
                            load = false;
                        }
                    }

                    if (load)
                    {
                        //default query
                        string DynValQuery = parameter.DefaultValue;

                        DataTable _dtDynValue;

                        // replace reserved words
                        try
                        {
                            var reserved = new ReservedWords(
                                $"{httpContext?.HttpContext?.Request.Scheme}://{httpContext?.HttpContext?.Request.Host}",
                                ConID);
                            // For each reserved-word pattern, replacement repeats while the
                            // pattern still matches, so the loop ends only once
                            // NonRangeReservedWords has removed every match of that pattern from
                            // the query text.
                            for (int i = 0; i <= reserved.ReservedWordsList.Count - 1; i++)
                            {
                                while (Regex.Match(DynValQuery, reserved.ReservedWordsList[i], RegexOptions.IgnoreCase) != Match.Empty)
                                {
                                    Match matc = Regex.Match(DynValQuery, reserved.ReservedWordsList[i], RegexOptions.IgnoreCase);
                                    if (matc.Success == true)
                                    {
                                        DynValQuery = ReservedWords.NonRangeReservedWords(
                                            reserved.ReservedWordsList[i], matc.Value,
                                            new Parameter(), DynValQuery, false, "", currentUserId,
                                            userManager, roleManager);
                                    }
                                }
                            }
                        }
                        catch (Exception) { }

                        // Saved after reserved-word replacement but before the changed and cached
                        // values are put in, so it keeps the parameter placeholders.
                        parameter.InternalDefaultValueQuery = DynValQuery;

                        if (parameterViewModel != null)
                        {
                            if (parameterViewModel.Value != null)
                            {
                                string valParsedForIN = "";
                                // IN-type values arrive as items joined by "|,|". Each item is
                                // formatted as a quoted literal and the list is wrapped in
                                // parentheses. For example, "A|,|B" with identifier "'" becomes
                                // "('A','B')".
                                if (parameterViewModelParam.Type == "IN" || parameterViewModelParam.Type == "IN No Parenthesis")
                                {
                                    List<string> val = parameterViewModel.Value.ToString().Split("|,|", StringSplitOptions.RemoveEmptyEntries).ToList();

                                    string formatedVal = string.Empty;
                                    for (int i = 0; i < val.Count; i++)
                                    {
                                        string suffix = i + 1 < val.Count ? "," : "";
                                        formatedVal += FormatParameterLiteral(val[i], parameterViewModelParam, true) + suffix;
                                    }
                                    valParsedForIN = "(" + formatedVal + ")";
                                }
                                else
                                {
                                    // Other types are quoted only when DataType is String or
                                    // DateTime. Numbers and booleans go in unquoted, and anything
                                    // else makes FormatParameterLiteral throw.
                                    valParsedForIN = FormatParameterLiteral(
                                        parameterViewModel.Value.ToString(),
                                        parameterViewModelParam,
                                        parameterViewModelParam.DataType == "String" || parameterViewModelParam.DataType == "DateTime");
                                }
                                // Replaces every occurrence of the parameter's name in the query,
                                // not only the first.
                                DynValQuery = DynValQuery.Replace(parameterViewModelParam.Name, valParsedForIN);
                            }
                        }

                        // Cached parameter values are formatted the same way as the changed value
                        // and substituted by name. A null cached value is passed to String.Replace
                        // as null, which removes the name from the query text.
                        if (cached != null)
                        {
                            foreach (var Param in cached)
                            {
                                string cachedVal = Param.Value;
                                if (cachedVal != null)
                                {
                                    if (Param.Type == "IN" || Param.Type == "IN No Parenthesis")
                                    {
                                        cachedVal = "(" + string.Join(",", cachedVal.Split("|,|", StringSplitOptions.RemoveEmptyEntries).Select(v => FormatParameterLiteral(v, Param, true))) + ")";
                                    }
                                    else
                                    {
                                        cachedVal = FormatParameterLiteral(cachedVal, Param, Param.DataType == "String" || Param.DataType == "DateTime");
                                    }
                                }
                                DynValQuery = DynValQuery.Replace(Param.Name, cachedVal);
                            }
                        }

                        //run queries to dataTables
                        _dtDynValue = queryService.SendQuery(ConID, DynValQuery, false);

                        // The query result becomes the new DefaultValue according to the parameter
                        // type. With zero rows, DefaultValue is left as the query text. Types
                        // other than those listed keep the query text as well.
                        switch (parameter.Type)
                        {
                            case "Combobox":
                                {
                                    if (_dtDynValue.Rows.Count > 0)
                                    {
                                        // Only the first column of the first row is used; later
                                        // rows are ignored.
                                        parameter.DefaultValue = _dtDynValue.Rows[0][0].ToString();
                                    }
                                }
                                break;
                            case "Value":
                                {
                                    if (_dtDynValue.Rows.Count > 0)
                                    {
                                        parameter.DefaultValue = _dtDynValue.Rows[0][0].ToString();
                                    }
                                }
                                break;
                            // Every row's first column is wrapped in ObjectIdentifier and joined
                            // by commas, without parentheses. For example, rows "A" and "B" with
                            // "'" give "'A','B'".
                            case "IN":
                                {
                                    if (_dtDynValue.Rows.Count > 0)
                                    {
                                        string returnVal = "";
                                        foreach (DataRow rw in _dtDynValue.Rows)
                                        {
                                            if (returnVal == "")
                                            {
                                                returnVal = $"{parameter.ObjectIdentifier}{rw[0]}{parameter.ObjectIdentifier}";
                                            }
                                            else
                                            {
                                                returnVal += "," + $"{parameter.ObjectIdentifier}{rw[0]}{parameter.ObjectIdentifier}";
                                            }
                                        }
                                        parameter.DefaultValue = returnVal;
                                    }
                                }
                                break;
                            // Built the same way as "IN"; in both cases no parentheses are added
                            // here.
                            case "IN No Parenthesis":
                                {
                                    if (_dtDynValue.Rows.Count > 0)
                                    {
                                        string returnVal = "";
                                        foreach (DataRow rw in _dtDynValue.Rows)
                                        {
                                            if (returnVal == "")
                                            {
                                                returnVal = $"{parameter.ObjectIdentifier}{rw[0]}{parameter.ObjectIdentifier}";
                                            }
                                            else
                                            {
                                                returnVal += "," + $"{parameter.ObjectIdentifier}{rw[0]}{parameter.ObjectIdentifier}";
                                            }
                                        }
                                        parameter.DefaultValue = returnVal;
                                    }
                                }
                                break;
                            case "Date Time Picker":
                                {
                                    if (_dtDynValue.Rows.Count > 0)
                                    {
                                        parameter.DefaultValue = _dtDynValue.Rows[0][0].ToString();
                                    }
                                }
                                break;
                        }
                    }
                }
            }

            return parameters;
        }

        /// <summary>
        /// Turns one raw value into SQL literal text. With quoting and a non-empty
        /// ObjectIdentifier, identifier characters inside are doubled and the value is wrapped, so
        /// "O'Neil" with "'" becomes "'O''Neil'".
        /// </summary>
        private static string FormatParameterLiteral(string value, Parameter parameter, bool quoted)
        {
            string identifier = parameter.ObjectIdentifier ?? "";
            if (quoted && identifier != "")
            {
                return identifier + value.Replace(identifier, identifier + identifier) + identifier;
            }
            // Unquoted String or DateTime values only get single quotes doubled and are not
            // wrapped.
            if (parameter.DataType == "String" || parameter.DataType == "DateTime")
            {
                return value.Replace("'", "''");
            }
            // Remaining values must parse as an invariant-culture number (such as "1.5e3") or as
            // "true"/"false". Otherwise FormatException is thrown; from GetDynamicDefaults it
            // reaches GetView's catch, which logs it and returns null.
            if (decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _) || bool.TryParse(value, out _))
            {
                return value;
            }
            throw new FormatException($"Invalid value for parameter {parameter.Name}.");
        }

        /// <summary>
        /// Retrieve View
        /// </summary>
        /// <param name="reportName"></param>
        /// <returns></returns>

        public ViewInfo GetView(
            string reportName, 
            string userID,
            bool loadDynamicDefault = false, 
            string ConID = "",
            Parameter parameterViewModel = null,
            IEnumerable<Parameter> cached = null)
        {

            try
            {
                // Takes the first report with this exact name; a missing report returns null
                // without logging.
                Report report = databaseContext.Reports.FirstOrDefault(a => a.Name == reportName);
                if (report == null) { return null; }
                // The stored definition is decoded, then split into lines on "\n" or "\r\n" with
                // blank lines dropped, before LoadViewFromArray parses it.
                string[] ViewString = ReportDefinitionText.Decode(report.Definition).Split(new string[] { "\n", "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                ViewInfo ReportView = LoadViewFromArray(new ArrayList(ViewString), reportName);

                // The view id comes from the database row, not from the decoded definition text.
                ReportView.ID = report.ViewId;

                if (loadDynamicDefault)
                {
                    // Dynamic defaults run only on request, because each one sends a query to the
                    // ConID connection.
                    ReportView.Parameters = this.GetDynamicDefaults(ReportView.Parameters, ConID, parameterViewModel, cached);
                }

                return ReportView;
            }
            catch (Exception e)
            {
                // Any failure while loading, parsing or running defaults is logged with error id
                // 377 and ends in the same null as a missing report.
                logger.LogApplication(e, "Error : ViewService | " + e.Message,
                    new LogAction() { ApplicationType = "Executions", ErrorId = 377, ErrorType = "Error" });
            }

            return null;
        }

        /// <summary>
        /// Returns the "like" format
        /// </summary>
        /// <param name="value"></param>
        /// <param name="Location"></param>
        /// <returns></returns>
        private string StandardLike(string value, string Location)
        {
            
            // Strips every '%' and single quote from the value, then wraps it as a quoted LIKE
            // pattern. For example, "O'Neil%" with "Contains" gives "'%ONeil%'". An unknown
            // Location returns the value untouched.
            switch (Location)
            {
                case "Front":
                    value = value.Replace("%", "");
                    return "'" + value.Replace("'", "") + "%'";
                case "End":
                    value = value.Replace("%", "");
                    return "'%" + value.Replace("'", "") + "'";
                case "Contains":
                    value = value.Replace("%", "");
                    return "'%" + value.Replace("'", "") + "%'";
            }
            return value;
        }

        /// <summary>
        /// Applies a certain sql function to the parameter value
        /// </summary>
        /// <param name="Value"></param>
        /// <param name="Op"></param>
        /// <returns></returns>

        private string ReturnParameterWithOperator(string Value, string Op)
        {
            if (Value == null)
            {
                return Value;
            }

            // Each negative operator uses the same pattern as its positive form; the NOT comes
            // from ReturnOperator, which maps these names to NOT LIKE. Operators not listed return
            // the value unchanged.
            switch (Op)
            {
                case "Starts with":
                    return StandardLike(Value, "Front");
                case "Ends with":
                    return StandardLike(Value, "End");
                case "Contains":
                    return StandardLike(Value, "Contains");
                case "Does not start with":
                    return StandardLike(Value, "Front");
                case "Does not end with":
                    return StandardLike(Value, "End");
                case "Does not contain":
                    return StandardLike(Value, "Contains");
            }
            return Value;
        }

        /// <summary>
        /// Formats the table name with alias to support join statements
        /// </summary>
        /// <param name="Table"></param>
        /// <param name="TAlias"></param>
        /// <param name="UseAlias"></param>
        /// <returns></returns>

        private string SetTableNameAlias(string Table, string TAlias, bool UseAlias)
        {
            // For example, "Orders", "o" and true give "Orders o".
            if (UseAlias)
            {
                return Table + " " + TAlias;
            }
            return Table;
        }

        /// <summary>
        /// Checks to see if he value is a VDM expression. If it is then, single quotes are put around the value
        /// and @VDMEX. is replaced with @EX. If the value = VDMFORMULAS.@Date then @Date is replaced with the current date
        /// </summary>
        /// <param name="TempVal"></param>
        /// <returns></returns>

        private string ProcessVDMReportFields(string TempVal)
        {
            // InStr is 1-based, so a result of 1 means the text starts with the marker. For
            // example, "@VDMEX.Total" becomes "'@EXTotal'", because the dot is removed together
            // with the marker.
            if (Strings.InStr(TempVal, "@VDM", Microsoft.VisualBasic.CompareMethod.Binary) == 1)
            {
                TempVal = TempVal.Replace("@VDMEX.", "@EX");
                TempVal = "'" + TempVal + "'";
            }
            if (Strings.InStr(TempVal, "VDMFORMULAS.", Microsoft.VisualBasic.CompareMethod.Binary) == 1)
            {
                TempVal = Strings.Replace(TempVal, "VDMFORMULAS.", "", 1, -1, Microsoft.VisualBasic.CompareMethod.Binary);
                if (Strings.InStr(TempVal, "@Date", Microsoft.VisualBasic.CompareMethod.Binary) == 1)
                {
                    // The date is written with DateTime.ToString() in the current culture, so its
                    // text format depends on the server culture.
                    TempVal = Strings.Replace(TempVal, "@Date", "'" + DateTime.Now.Date.ToString() + "'", 1, -1, Microsoft.VisualBasic.CompareMethod.Binary);
                }
            }
            return TempVal;
        }

        /// <summary>
        /// Returns the table info table by it's alias
        /// </summary>
        /// <param name="Report"></param>
        /// <param name="TableName"></param>
        /// <returns></returns>

        private NorvaVel.Reports.Core.Models.Tables.Table ReturnTableByAlias(ViewInfo Report, string TableName)
        {
            // Aliases are checked across all tables before any table name, so an alias match wins
            // over another table with that name. Null means neither matched.
            for (int i = 0; i <= Report.ReportTables.Count - 1; i++)
            {
                if (Report.ReportTables[i].TableAlias == TableName)
                {
                    return Report.ReportTables[i];
                }
            }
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
        /// Returns the parameter type for a particular parameter in the parameters and operators array
        /// </summary>
        /// <param name="Name"></param>
        /// <param name="parametersWithTypes"></param>
        /// <returns></returns>

        private string ReturnParameterType(string Name, List<NorvaVel.Reports.Core.Models.Parameters.ParameterOperator> parametersWithTypes)
        {
            // Returns the operator of the first entry with this exact name, or an empty string
            // when there is none.
            for (int i = 0; i <= parametersWithTypes.Count - 1; i++)
            {
                if (Name == parametersWithTypes[i].Name)
                {
                    return parametersWithTypes[i].POperator;
                }
            }
            return "";
        }

        /// <summary>
        /// Returns true if the named parameter is a variable filter
        /// </summary>
        /// <param name="Value"></param>
        /// <param name="report"></param>

        private bool IsVariableFilter(string Value, ViewInfo report)
        {
            try
            {
                // The first parameter with a matching name decides the result. An exception while
                // reading Parameters, for example when it is null, is swallowed and gives false.
                for (int i = 0; i <= report.Parameters.Count - 1; i++)
                {
                    if (Value == report.Parameters[i].Name)
                    {
                        if (report.Parameters[i].VariableFilter)
                        {
                            return true;
                        }
                        return false;
                    }
                }
            }
            catch (Exception)
            {

            }
            return false;
        }

        /// <summary>
        /// Returns and array for a single node.
        /// Array(0) = column name and value, Array(1) = group operator
        /// </summary>
        /// <param name="report"></param>
        /// <param name="node"></param>
        /// <param name="excludeExpressions"></param>
        /// <param name="excludeConnection"></param>
        /// <returns></returns> 

        private List<string> GetNodeStatement(ViewInfo report, List<NorvaVel.Reports.Core.Models.Parameters.ParameterOperator> parametersWithTypes, NorvaVel.Reports.Core.Models.TreeList.TreeListNode node, bool excludeExpressions, bool useTableName, string Con, bool excludeConnection)
        {
            List<string> ReturnStatement = new List<string>();

            // Node cells used here: 0 is the field, 1 the operator name, 2 the value or parameter
            // placeholder, 3 the group operator, 5 the active flag and 6 the connection flag.
            string OpType = (string)node.GetValue(1);
            string ParameterColValue = (string)node.GetValue(2);
            string GroupOperator = (string)node.GetValue(3);

            bool ExpressionLinked = false;
            bool ParamLinked = false;

            // Cell 6 is read here as IncludeOperator and is also the flag the connection check
            // below tests.
            bool IncludeOperator = (bool)node.GetValue(6);

            // Active
            if (node.GetValue(5) != null)
            {
                // An inactive node adds nothing. A node with no active value is treated as active,
                // and true is written back into the node.
                if ((bool)node.GetValue(5) == false)
                {
                    return null;
                }
            }
            else
            {
                node.Cells[5] = true;
            }


            // Connection
            if (excludeConnection)
            {
                // When only this connection's conditions are wanted, nodes flagged in cell 6 are
                // dropped. An empty flag is written back as false.
                if (node.GetValue(6) != null)
                {
                    if ((bool)node.GetValue(6) == true)
                    {
                        return null;
                    }
                }
                else
                {
                    node.Cells[6] = false;
                }
            }

            NorvaVel.Reports.Core.Models.Views.ReportField ReportField = new NorvaVel.Reports.Core.Models.Views.ReportField();
            // GetField looks the node's field up among the report's known fields; null means the
            // node names something else, handled below.
            ReportField = ReportField.GetField(report, (string)node.GetValue(0));
            string ParameterValue;

            // An unknown field is imported from the node's raw text. That raw text becomes the
            // column text unless it is rewritten below.
            if (ReportField == null)
            {
                if ((string)node.GetValue(0) == null)
                {
                    return null;
                }
                ParameterValue = (string)node.GetValue(0);

                ReportField = new NorvaVel.Reports.Core.Models.Views.ReportField();
                ReportField.Import((string)node.GetValue(0));

                if (excludeConnection)
                {
                    // With more than one report connection (as counted by
                    // RetrieveReportConnections), the field is tied to its table's connection and
                    // recorded once in MDSLinkedFields.
                    if (RetrieveReportConnections(report).Count > 1)
                    {
                        NorvaVel.Reports.Core.Models.Tables.Table TempTable = ReturnTable(report, ReportField.DBTable());
                        if (TempTable != null)
                        {
                            ReportField.Connection = TempTable.Connection;
                            if (!report.MDSLinkedFields.Contains(ReportField))
                            {
                                report.MDSLinkedFields.Add(ReportField);
                            }
                            // Here the column stays the field's own Value() text, because only one
                            // connection's statement is being built.
                            ParameterValue = ReportField.Value();
                        }
                    }
                }
                else
                {
                    if (RetrieveReportConnections(report).Count > 1)
                    {
                        Tables.Table TempTable = ReturnTable(report, ReportField.DBTable());
                        if (TempTable != null)
                        {
                            ReportField.Connection = TempTable.Connection;
                            if (!report.MDSLinkedFields.Contains(ReportField))
                            {
                                report.MDSLinkedFields.Add(ReportField);
                            }
                            // Otherwise the column is written as a cross-connection reference
                            // "[#connection].[field]" and marked as linked.
                            ParameterValue = "[#" + ReportField.Connection + "].[" + ReportField.Field + "]";
                            ExpressionLinked = true;
                        }
                    }
                }
            }
            else
            {
                // Known fields: with excludeConnection every field type is kept. With
                // excludeExpressions, expressions are dropped and other fields become linked
                // references. Otherwise only Expression fields are kept, and plain fields return
                // null.
                if (excludeConnection)
                {
                    ParameterValue = ReportField.Value();
                }
                else if (excludeExpressions)
                {
                    if (ReportField.Type == "Expression")
                    {
                        return null;
                    }
                    else
                    {
                        ParameterValue = "[#" + ReportField.Connection + "].[" + ReportField.Field + "]";
                        ExpressionLinked = true;
                    }
                }
                else if (ReportField.Type == "Expression")
                {
                    ParameterValue = ReportField.Value();
                }
                else
                {
                    return null;
                }
            }

            // Parameter
            string NodeValue = "";

            NorvaVel.Reports.Core.Models.Views.ReportField ReportParameterField = new NorvaVel.Reports.Core.Models.Views.ReportField();
            ReportParameterField = ReportParameterField.GetField(report, ParameterColValue);

            // If the compared value is itself a report field on another connection, it is dropped
            // when excluding connections, or else rewritten as a linked reference.
            if (ReportParameterField != null)
            {
                if (ReportParameterField.Connection != "" & ReportParameterField.Connection != ReportField.Connection & excludeConnection)
                {
                    return null;
                }
                else if (ReportParameterField.Connection != ReportField.Connection)
                {
                    ParameterColValue = "[#" + ReportParameterField.Connection + "].[" + ReportParameterField.Field + "]";
                    ParamLinked = true;
                }
            }

            // Exclude any expressions
            if (ExpressionLinked && ParamLinked == false && IncludeOperator == false)
            {
                return null;
            }

            // In this branch nothing is added to ReturnStatement, so an empty list is returned
            // rather than null.
            if (ParameterColValue.Contains("&VDMList&") && ParameterValue != "VDMMASTERDESK.MasterDeskList")
            {
                // Send nothing to create a basic filter to all data
            }
            else if (ParameterColValue.Contains("&VDMList&") == true && ParameterValue == "VDMMASTERDESK.MasterDeskList")
            {
                return null;
            }
            else if (ParameterValue == "<select field>" && IsVariableFilter(ParameterColValue, report) == false)
            {
                return null;
            }
            else if (ParameterValue.ToUpper().Contains("@VDMEX") && excludeExpressions)
            {
                return null;
            }
            else if (ReportField.Connection != "" && ReportField.Connection != Con && excludeConnection == true)
            {
                return null;
            }
            else
            {
                // PArray is used only to count comma-separated values for the IN limit; "a,b,c"
                // counts as 3.
                string[] PArray = ParameterColValue.Split(",");

                // IS NULL and IS NOT NULL take no value
                if (ReturnOperator(OpType) == "IS NOT NULL" || ReturnOperator(OpType) == "IS NULL")
                {
                    // With useTableName the column is the full ParameterValue; otherwise it is the
                    // bare field name, with quoted names bracketed by ReplaceQuotes.
                    if (useTableName)
                    {
                        NodeValue = ParameterValue + " " + ReturnOperator(OpType) + " ";
                    }
                    else
                    {
                        NodeValue = ReplaceQuotes(ReportField.Field) + " " + ReturnOperator(OpType) + " ";
                    }
                }
                else if ((ReturnOperator(OpType) == "IN" || ReturnOperator(OpType) == "NOT IN") && PArray.Length > 2000)
                {
                    // Too many values for an IN list; the statement stays empty
                    NodeValue = "";
                }
                else if (ParameterColValue.StartsWith("@"))
                {
                    // Query Reserved Words and Defaults
                    if (useTableName)
                    {
                        // Values starting with '@' go through ProcessReservedWord. Expressions and
                        // useTableName keep the full column text; otherwise the bracketed bare
                        // field is passed.
                        NodeValue = ProcessReservedWord(report, ParameterColValue, ParameterValue, OpType, ReportField.Table, ReportField.Field);
                    }
                    // Process VDM parameters and constants
                    else if (ParameterValue.StartsWith("@VDMEX."))
                    {
                        NodeValue = ProcessReservedWord(report, ParameterColValue, ParameterValue, OpType, ReportField.Table, ReportField.Field);
                    }
                    else
                    {
                        NodeValue = ProcessReservedWord(report, ParameterColValue, ReplaceQuotes(ReportField.Field), OpType, ReportField.Table, ReplaceQuotes(ReportField.Field));
                    }
                }
                else if ((ParameterColValue.StartsWith("?") && ParameterColValue.EndsWith("?")) || ParameterColValue.IndexOf("?") > 1)
                {
                    // Remove Starting Single quote
                    if (ParameterColValue.StartsWith("'"))
                    {
                        ParameterColValue = ParameterColValue.Substring(1);
                    }

                    // Remove Ending Single quote
                    if (ParameterColValue.EndsWith("'"))
                    {
                        ParameterColValue = ParameterColValue.Substring(0, ParameterColValue.Length - 1);
                    }

                    // Get Parameter Types
                    NorvaVel.Reports.Core.Models.Parameters.ParameterOperator parameterOperator = new NorvaVel.Reports.Core.Models.Parameters.ParameterOperator()
                    {
                        Name = ParameterColValue,
                        POperator = OpType
                    };
                    // Each placeholder is appended with its operator to the shared list the caller
                    // passes in, so the list grows across sibling and nested nodes.
                    parametersWithTypes.Add(parameterOperator);

                    // A variable filter stands alone as the placeholder text, with no column or
                    // operator before it.
                    if (IsVariableFilter(ParameterColValue, report))
                    {
                        NodeValue = ParameterColValue;
                    }
                    // Process VDM parameters and constants
                    else if (useTableName)
                    {
                        NodeValue = ParameterValue + " " + ReturnOperator(OpType) + " " + ParameterColValue;
                    }
                    else if (ParameterValue.StartsWith("@VDMEX."))
                    {
                        NodeValue = ParameterValue + " " + ReturnOperator(OpType) + " " + ParameterColValue;
                    }
                    else
                    {
                        NodeValue = ReplaceQuotes(ReportField.Field) + " " + ReturnOperator(OpType) + " " + ParameterColValue;
                    }
                }
                else
                {
                    // Process VDM parameters and constants

                    if (useTableName)
                    {
                        // Literal values are formatted by ProcessValue. When no branch applies,
                        // for example when the field name is empty, NodeValue stays empty but is
                        // still returned with the group operator.
                        NodeValue = ParameterValue + " " + ReturnOperator(OpType) + " " + ProcessValue(report, ParameterColValue, OpType, ReportField.Table, ReportField.Field, useTableName);
                    }
                    else if (ParameterValue.StartsWith("@VDMEX."))
                    {
                        NodeValue = ParameterValue + " " + ReturnOperator(OpType) + " " + ProcessValue(report, ParameterColValue, OpType, ReportField.Table, ReportField.Field, useTableName);
                    }
                    else if (ReportField.Field != "")
                    {
                        NodeValue = ReplaceQuotes(ReportField.Field) + " " + ReturnOperator(OpType) + " " + ProcessValue(report, ParameterColValue, OpType, ReportField.Table, ReportField.Field, useTableName);
                    }
                }

                // Callers rely on this order: index 0 is the condition text and index 1 the group
                // operator.
                ReturnStatement.Add(NodeValue);
                ReturnStatement.Add(GroupOperator);
            }
            return ReturnStatement;
        }

        /// <summary>
        /// Returns the statement for subsequent vdm.Nodes
        /// Array(0) = Sub Node Statement , Array(1) = Operator
        /// </summary>
        /// <param name="report"></param>
        /// <param name="Node"></param>
        /// <param name="ExcludeExpressions"></param>
        /// <param name="ExcludeConnection"></param>
        /// <returns></returns>

        private List<string> ReturnSubNodeStatement(ViewInfo report, List<NorvaVel.Reports.Core.Models.Parameters.ParameterOperator> parametersWithTypes, NorvaVel.Reports.Core.Models.TreeList.TreeListNode Node, bool ExcludeExpressions, bool UseTableName, string Con, bool ExcludeConnection)
        {
            // Builds one bracketed group from a node's children. The first kept child opens "("
            // and the last closes ")". A child with its own children is recursed into and nested
            // inside double brackets.
            List<string> ReturnStatement = new List<string>();
            // Set once any child so far has the group operator "Or". If a later dropped child also
            // has "Or", the whole group returns null.
            bool OrStatementUsed = false;
            string LastOperator = "";

            for (int i = 0; i <= Node.Nodes.Count - 1; i++)
            {
                NorvaVel.Reports.Core.Models.TreeList.TreeListNode vdm = Node.Nodes[i];
                string OpType = (string)vdm.GetValue(3);

                List<string> NodeStatement = GetNodeStatement(report,parametersWithTypes, vdm, ExcludeExpressions, UseTableName, Con, ExcludeConnection);
                if (NodeStatement != null)
                {
                    if (i == 0)
                    {
                        // Beginning Sub Node that is also the last one
                        if (vdm == NorvaVel.Reports.Core.Models.TreeList.NodesExtensions.LastNode(Node.Nodes))
                        {
                            if (vdm.Nodes.Count > 0)
                            {
                                // This vdm is the last of a nodes sub nodes.  It has subnodes so it needs to call itself
                                List<string> SubNodeStatement = ReturnSubNodeStatement(report, parametersWithTypes, vdm, ExcludeExpressions, UseTableName, Con, ExcludeConnection);
                                if (SubNodeStatement == null)
                                {
                                    // There are no subnodes that are valid for the query
                                    ReturnStatement.Add("(" + NodeStatement[0] + ")");
                                }
                                else
                                {
                                    // The subnodes need to be wrapped in parenthesis
                                    ReturnStatement.Add("((" + NodeStatement[0] + " " + NodeStatement[1] + " " + SubNodeStatement[0] + "))");
                                }
                            }
                            else
                            {
                                ReturnStatement.Add("(" + NodeStatement[0] + ")");
                            }
                        }
                        else  // not the last node
                        {
                            if (vdm.Nodes.Count > 0)
                            {
                                List<string> SubNodeStatement = ReturnSubNodeStatement(report, parametersWithTypes,vdm, ExcludeExpressions, UseTableName, Con, ExcludeConnection);
                                if (SubNodeStatement == null)
                                {
                                    // A first child that is not last opens the bracket and ends
                                    // with its group operator and a line break, so the next child
                                    // continues the expression.
                                    ReturnStatement.Add("(" + NodeStatement[0] + " " + NodeStatement[1] + "\r\n");
                                }
                                else
                                {
                                    ReturnStatement.Add("((" + NodeStatement[0] + " " + NodeStatement[1] + " " + SubNodeStatement[0] + ") " + SubNodeStatement[1] + "\r\n");
                                }
                            }
                            else
                            {
                                ReturnStatement.Add("(" + NodeStatement[0] + " " + NodeStatement[1] + "\r\n");
                            }
                        }
                    }
                    else
                    {
                        //Middle and end sub nodes
                        if (vdm == NorvaVel.Reports.Core.Models.TreeList.NodesExtensions.LastNode(Node.Nodes))
                        {
                            if (vdm.Nodes.Count > 0)
                            {
                                List<string> SubNodeStatement = ReturnSubNodeStatement(report, parametersWithTypes, vdm, ExcludeExpressions, UseTableName, Con, ExcludeConnection);
                                if (SubNodeStatement == null)
                                {
                                    // The last child closes the bracket that the first child
                                    // opened.
                                    ReturnStatement.Add(NodeStatement[0] + ")");
                                }
                                else
                                {
                                    ReturnStatement.Add("(" + NodeStatement[0] + " " + NodeStatement[1] + " " + SubNodeStatement[0] + "))");
                                }
                            }
                            else
                            {
                                ReturnStatement.Add(NodeStatement[0] + ")");
                            }
                        }
                        else
                        {
                            if (vdm.Nodes.Count > 0)
                            {
                                List<string> SubNodeStatement = ReturnSubNodeStatement(report, parametersWithTypes, vdm, ExcludeExpressions, UseTableName, Con, ExcludeConnection);
                                if (SubNodeStatement == null)
                                {
                                    ReturnStatement.Add(NodeStatement[0] + " " + NodeStatement[1] + "\r\n");
                                }
                                else
                                {
                                    ReturnStatement.Add("(" + NodeStatement[0] + " " + NodeStatement[1] + " " + SubNodeStatement[0] + ") " + SubNodeStatement[1] + "\r\n");
                                }
                            }
                            else
                            {
                                ReturnStatement.Add(NodeStatement[0] + " " + NodeStatement[1] + "\r\n");
                            }
                        }
                    }
                    // LastOperator is the group operator of the last child examined, whether or
                    // not it produced a condition, and is returned to the parent as index 1.
                    LastOperator = (string)vdm.GetValue(3);
                }
                else
                {
                    if (OpType == "Or" & OrStatementUsed == true)
                    {
                        return null;
                    }
                    if (i == 0)
                    {
                        if (vdm != NorvaVel.Reports.Core.Models.TreeList.NodesExtensions.LastNode(Node.Nodes))
                        {
                            if (vdm.Nodes.Count <= 0)
                            {
                                // A dropped first child still opens the bracket, so a later
                                // closing ")" stays balanced.
                                ReturnStatement.Add("(");
                            }
                        }
                    }
                    else
                    {
                        if (vdm == NorvaVel.Reports.Core.Models.TreeList.NodesExtensions.LastNode(Node.Nodes))
                        {
                            if (vdm.Nodes.Count <= 0)
                            {
                                // A dropped last child still closes the bracket; this can leave a
                                // trailing "And" or "Or" that the clean-up below removes.
                                ReturnStatement.Add(")");
                            }
                        }
                    }
                    LastOperator = (string)vdm.GetValue(3);
                }
                if (OpType == "Or")
                {
                    OrStatementUsed = true;
                }
            }

            string statement = "";
            // Entries are joined with a leading space each, so the result starts with a space.
            for (int i = 0; i <= ReturnStatement.Count - 1; i++)
            {
                statement = statement + " " + ReturnStatement[i];
            }
            // Removes a dangling operator before the closing bracket, including the space before
            // it. For example, " (a = 1 And\r\n )" is 8 characters longer than " (a = 1", which
            // then gets ")" back, giving " (a = 1)".
            if (statement.EndsWith("And\r\n )"))
            {
                statement = statement.Substring(0, statement.Length - 8) + ")";
            }
            else if (statement.EndsWith("Or\r\n )"))
            {
                statement = statement.Substring(0, statement.Length - 7) + ")";
            }
            else
            {
                // An empty group, or one holding only the bracket placeholders " ( )", means no
                // child produced a condition, so the parent treats it as absent.
                if (statement == "")
                {
                    return null;
                }
                if (statement == " ( )")
                {
                    return null;
                }
                // A group ending in an operator with no closing bracket has the operator, its
                // leading space and line break replaced by ")". For example, " (a = 1 And\r\n"
                // becomes " (a = 1)".
                if (statement.EndsWith("And\r\n"))
                {
                    statement = statement.Substring(0, statement.Length - 6) + ")";
                }
                else if (statement.EndsWith("Or\r\n"))
                {
                    statement = statement.Substring(0, statement.Length - 5) + ")";
                }
            }

            return new List<string>() { statement, LastOperator };
        }

        /// <summary>
        /// Replaces quotes in case the column has a space in it's name. Then box brackets are used to delineate the column name.
        /// </summary>
        /// <param name="Field"></param>
        /// <returns></returns>

        private string ReplaceQuotes(string Field)
        {
            // Only names wrapped in double quotes change, and every double quote inside is removed
            // too. For example, "\"Order Date\"" becomes "[Order Date]".
            if (Field.StartsWith("\"") && Field.EndsWith("\""))
            {
                Field = Field.Replace("\"", "");
                Field = "[" + Field + "]";
            }
            return Field;
        }

        /// <summary>
        /// Maps an operator name from the filter tree to its SQL keyword. Unknown names give an
        /// empty string, which callers concatenate unchanged.
        /// </summary>
        private string ReturnOperator(string Op)
        {
            switch (Op)
            {
                case "Equals":
                    return "=";
                case "Does not equal":
                    return "<>";
                case "Less than":
                    return "<";
                case "Less than or equal to":
                    return "<=";
                case "Greater than":
                    return ">";
                case "Greater than or equal to":
                    return ">=";
                case "Is any of":
                    return "IN";
                case "Is none of":
                    return "NOT IN";
                case "Starts with":
                    return "LIKE";
                case "Ends with":
                    return "LIKE";
                case "Contains":
                    return "LIKE";
                case "Does not start with":
                    return "NOT LIKE";
                case "Does not end with":
                    return "NOT LIKE";
                case "Does not contain":
                    return "NOT LIKE";
                case "Is null":
                    return "IS NULL";
                case "Is not null":
                    return "IS NOT NULL";
                case "Is between":
                    return "BETWEEN";
                case "Is not between":
                    return "NOT BETWEEN";
            }
            return "";
        }

        #endregion
    }
}
