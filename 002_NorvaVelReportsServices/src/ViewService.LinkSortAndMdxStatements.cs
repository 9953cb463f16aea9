/*
 * Builds the query text a report view runs: a join clause from table links, comma-separated sort
 * lists, a filter statement with parameter values and reserved words filled in, per-desk copies of
 * a query, and MDX axis expressions for column groups, measures and row groups. Join and filter
 * text comes from the ViewInfo's tables, links, parameters and XML tree streams. The sorting and
 * filter streams are rewound to position 0 before each import, so the same view can be read again.
 * The filter path first lets CreateFilterStatement fill an operator list, then rewrites each
 * parameter's QueryValue and substitutes it into the statement. The MDX helpers nest CROSSJOIN or
 * NONEMPTYCROSSJOIN calls down the first child of each group node, closing the parentheses at the
 * leaf.
 */
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Connections;
using NorvaVel.Reports.Core.Models.Parameters;
using NorvaVel.Reports.Core.Models.Tables;
using NorvaVel.Reports.Core.Models.TreeList;
using NorvaVel.Reports.Core.Models.Views;
using NorvaVel.Reports.Database;
using DevExpress.DataAccess.Web;
using DevExpress.XtraCharts;
using DevExpress.XtraReports.UI;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.VisualBasic;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Data;
using System.Data.Odbc;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace NorvaVel.Reports.Services
{
    public partial class ViewService : IView
    {
        /// <summary>
        /// Walks every link of every VDM source table and appends join text for links whose two
        /// tables are both on connection Con, or where either table has no connection set. The
        /// result is one string starting with the first source table name, with no FROM keyword.
        /// TestBD and usedTables persist across all source tables, while LastSource and
        /// LastDestination restart for each table. Command tables on Con are then inlined as
        /// subqueries.
        /// </summary>
        public string CreateLinkStatement(string Con, ViewInfo report)
        {
            // Load Connection Info
            bool TestBD = true;
            // TestBD stays true until the first join is written, so only that join names its
            // source table. usedTables holds destination aliases already joined and stops a table
            // from being joined twice.
            List<string> usedTables = new List<string>();
            string statement = "";
            // The profile is read only for its ConnectionType, which picks the subquery alias
            // syntax at the end.
            ConnectionProfileViewModel profile = connectionProfileService.GetConnectionProfile(Con);
            // Add Tables
            foreach (Table table in report.VDMSourceTables)
            {
                // These hold the source and destination aliases of the last join opened for this
                // source table, and are passed to CheckPreviousTables for each later link.
                string LastSource, LastDestination;
                LastSource = "";
                LastDestination = "";
                var links = new List<TableLink>();
                // The link list handed in is empty, so the links and their order come entirely
                // from OrderTableLinks for this table.
                links = OrderTableLinks(links, table);
                foreach (TableLink link in links)
                {
                    // Extra conditions joining the same pair. Each one is appended as "Operand
                    // src.field = dst.field" right after the link's own condition, in every join
                    // branch.
                    List<TableLink> additionalLinks = GetAdditionalDestinationTableLinks(link, table, report);
                    var SourceTable = ReturnTableByAlias(report, link.SourceTable);
                    var DestinationTable = ReturnTableByAlias(report, link.DestinationTable);
                    // The bitwise | evaluates every operand, so both tables' Connection values are
                    // read even when the first test already holds. A link between tables of two
                    // different non-empty connections other than Con adds nothing.
                    if ((SourceTable.Connection == Con && DestinationTable.Connection == Con) | (SourceTable.Connection == null | DestinationTable.Connection == null | SourceTable.Connection == "" | DestinationTable.Connection == ""))
                    {
                        // A null Type becomes "" and matches no case. Any type other than the five
                        // listed also adds no text.
                        switch (link.Type ?? "")
                        {
                            // Example: link A.id to B.id on tables TA and TB, first in the
                            // statement, gives "TA A INNER JOIN TB B ON A.id = B.id". A later link
                            // B.x to C.x with C unused then adds " INNER JOIN TC C ON B.x = C.x".
                            case "Equal":
                                // When CheckPreviousTables returns true for this pair, the link's
                                // condition joins the ON clause of the previous join through
                                // link.Operand, and no new JOIN is written.
                                if (CheckPreviousTables(LastSource, LastDestination, link.SourceTable, link.DestinationTable))
                                {
                                    statement = statement + " " + link.Operand + " " + link.SourceTable + "." + link.SourceField + " = " + link.DestinationTable + "." + link.DestinationField;
                                    usedTables.Add(link.DestinationTable);
                                    if (additionalLinks.Count > 0)
                                    {
                                        foreach (TableLink additionalLink in additionalLinks)
                                            statement = statement + " " + additionalLink.Operand + " " + additionalLink.SourceTable + "." + additionalLink.SourceField + " = " + additionalLink.DestinationTable + "." + additionalLink.DestinationField;
                                    }
                                }
                                else
                                {
                                    // Remember this pair so the next link can be tested against it
                                    // by CheckPreviousTables.
                                    LastSource = link.SourceTable;
                                    LastDestination = link.DestinationTable;
                                    // Only the very first join of the whole statement writes
                                    // "SourceName alias"; every later JOIN attaches to what is
                                    // already there.
                                    if (TestBD == true)
                                    {
                                        TestBD = false;
                                        statement = statement + SourceTable.TableName + " " + link.SourceTable + " INNER JOIN " + DestinationTable.TableName + " " + link.DestinationTable + " ON " + link.SourceTable + "." + link.SourceField + " = " + link.DestinationTable + "." + link.DestinationField;
                                        usedTables.Add(link.DestinationTable);
                                        if (additionalLinks.Count > 0)
                                        {
                                            foreach (TableLink additionalLink in additionalLinks)
                                                statement = statement + " " + additionalLink.Operand + " " + additionalLink.SourceTable + "." + additionalLink.SourceField + " = " + additionalLink.DestinationTable + "." + additionalLink.DestinationField;
                                        }
                                    }
                                    else
                                    {
                                        // A destination alias that is already joined gets no
                                        // second JOIN, and its additional links are skipped too.
                                        if (!usedTables.Contains(link.DestinationTable))
                                        {
                                            statement = statement + " INNER JOIN " + DestinationTable.TableName + " " + link.DestinationTable + " ON " + link.SourceTable + "." + link.SourceField + " = " + link.DestinationTable + "." + link.DestinationField;
                                            usedTables.Add(link.DestinationTable);
                                            if (additionalLinks.Count > 0)
                                            {
                                                foreach (TableLink additionalLink in additionalLinks)
                                                    statement = statement + " " + additionalLink.Operand + " " + additionalLink.SourceTable + "." + additionalLink.SourceField + " = " + additionalLink.DestinationTable + "." + additionalLink.DestinationField;
                                            }
                                        }
                                    }
                                }

                                break;
                            // Same three-way structure as the Equal case, emitting LEFT JOIN.
                            case "Left":
                                if (CheckPreviousTables(LastSource, LastDestination, link.SourceTable, link.DestinationTable))
                                {
                                    statement = statement + " " + link.Operand + " " + link.SourceTable + "." + link.SourceField + " = " + link.DestinationTable + "." + link.DestinationField;
                                    usedTables.Add(link.DestinationTable);
                                    if (additionalLinks.Count > 0)
                                    {
                                        foreach (TableLink additionalLink in additionalLinks)
                                            statement = statement + " " + additionalLink.Operand + " " + additionalLink.SourceTable + "." + additionalLink.SourceField + " = " + additionalLink.DestinationTable + "." + additionalLink.DestinationField;
                                    }
                                }
                                else
                                {
                                    LastSource = link.SourceTable;
                                    LastDestination = link.DestinationTable;
                                    if (TestBD == true)
                                    {
                                        TestBD = false;
                                        statement = statement + SourceTable.TableName + " " + link.SourceTable + " LEFT JOIN " + DestinationTable.TableName + " " + link.DestinationTable + " ON " + link.SourceTable + "." + link.SourceField + " = " + link.DestinationTable + "." + link.DestinationField;
                                        usedTables.Add(link.DestinationTable);
                                        if (additionalLinks.Count > 0)
                                        {
                                            foreach (TableLink additionalLink in additionalLinks)
                                                statement = statement + " " + additionalLink.Operand + " " + additionalLink.SourceTable + "." + additionalLink.SourceField + " = " + additionalLink.DestinationTable + "." + additionalLink.DestinationField;
                                        }
                                    }
                                    else
                                    {
                                        if (!usedTables.Contains(link.DestinationTable))
                                        {
                                            statement = statement + " LEFT JOIN " + DestinationTable.TableName + " " + link.DestinationTable + " ON " + link.SourceTable + "." + link.SourceField + " = " + link.DestinationTable + "." + link.DestinationField;
                                            usedTables.Add(link.DestinationTable);
                                            if (additionalLinks.Count > 0)
                                            {
                                                foreach (TableLink additionalLink in additionalLinks)
                                                    statement = statement + " " + additionalLink.Operand + " " + additionalLink.SourceTable + "." + additionalLink.SourceField + " = " + additionalLink.DestinationTable + "." + additionalLink.DestinationField;
                                            }
                                        }
                                    }
                                }

                                break;
                            // Same structure again, emitting RIGHT JOIN.
                            case "Right":
                                if (CheckPreviousTables(LastSource, LastDestination, link.SourceTable, link.DestinationTable))
                                {
                                    statement = statement + " " + link.Operand + " " + link.SourceTable + "." + link.SourceField + " = " + link.DestinationTable + "." + link.DestinationField;
                                    usedTables.Add(link.DestinationTable);
                                    if (additionalLinks.Count > 0)
                                    {
                                        foreach (TableLink additionalLink in additionalLinks)
                                            statement = statement + " " + additionalLink.Operand + " " + additionalLink.SourceTable + "." + additionalLink.SourceField + " = " + additionalLink.DestinationTable + "." + additionalLink.DestinationField;
                                    }
                                }
                                else
                                {
                                    LastSource = link.SourceTable;
                                    LastDestination = link.DestinationTable;
                                    if (TestBD == true)
                                    {
                                        TestBD = false;
                                        statement = statement + SourceTable.TableName + " " + link.SourceTable + " RIGHT JOIN " + DestinationTable.TableName + " " + link.DestinationTable + " ON " + link.SourceTable + "." + link.SourceField + " = " + link.DestinationTable + "." + link.DestinationField;
                                        usedTables.Add(link.DestinationTable);
                                        if (additionalLinks.Count > 0)
                                        {
                                            foreach (TableLink additionalLink in additionalLinks)
                                                statement = statement + " " + additionalLink.Operand + " " + additionalLink.SourceTable + "." + additionalLink.SourceField + " = " + additionalLink.DestinationTable + "." + additionalLink.DestinationField;
                                        }
                                    }
                                    else
                                    {
                                        if (!usedTables.Contains(link.DestinationTable))
                                        {
                                            statement = statement + " RIGHT JOIN " + DestinationTable.TableName + " " + link.DestinationTable + " ON " + link.SourceTable + "." + link.SourceField + " = " + link.DestinationTable + "." + link.DestinationField;
                                            usedTables.Add(link.DestinationTable);
                                            if (additionalLinks.Count > 0)
                                            {
                                                foreach (TableLink additionalLink in additionalLinks)
                                                    statement = statement + " " + additionalLink.Operand + " " + additionalLink.SourceTable + "." + additionalLink.SourceField + " = " + additionalLink.DestinationTable + "." + additionalLink.DestinationField;
                                            }
                                        }
                                    }
                                }

                                break;
                            // Same structure again, emitting FULL JOIN.
                            case "Full":
                                if (CheckPreviousTables(LastSource, LastDestination, link.SourceTable, link.DestinationTable))
                                {
                                    statement = statement + " " + link.Operand + " " + link.SourceTable + "." + link.SourceField + " = " + link.DestinationTable + "." + link.DestinationField;
                                    usedTables.Add(link.DestinationTable);
                                    if (additionalLinks.Count > 0)
                                    {
                                        foreach (TableLink additionalLink in additionalLinks)
                                            statement = statement + " " + additionalLink.Operand + " " + additionalLink.SourceTable + "." + additionalLink.SourceField + " = " + additionalLink.DestinationTable + "." + additionalLink.DestinationField;
                                    }
                                }
                                else
                                {
                                    LastSource = link.SourceTable;
                                    LastDestination = link.DestinationTable;
                                    if (TestBD == true)
                                    {
                                        TestBD = false;
                                        statement = statement + SourceTable.TableName + " " + link.SourceTable + " FULL JOIN " + DestinationTable.TableName + " " + link.DestinationTable + " ON " + link.SourceTable + "." + link.SourceField + " = " + link.DestinationTable + "." + link.DestinationField;
                                        usedTables.Add(link.DestinationTable);
                                        if (additionalLinks.Count > 0)
                                        {
                                            foreach (TableLink additionalLink in additionalLinks)
                                                statement = statement + " " + additionalLink.Operand + " " + additionalLink.SourceTable + "." + additionalLink.SourceField + " = " + additionalLink.DestinationTable + "." + additionalLink.DestinationField;
                                        }
                                    }
                                    else
                                    {
                                        if (!usedTables.Contains(link.DestinationTable))
                                        {
                                            statement = statement + " FULL JOIN " + DestinationTable.TableName + " " + link.DestinationTable + " ON " + link.SourceTable + "." + link.SourceField + " = " + link.DestinationTable + "." + link.DestinationField;
                                            usedTables.Add(link.DestinationTable);
                                            if (additionalLinks.Count > 0)
                                            {
                                                foreach (TableLink additionalLink in additionalLinks)
                                                    statement = statement + " " + additionalLink.Operand + " " + additionalLink.SourceTable + "." + additionalLink.SourceField + " = " + additionalLink.DestinationTable + "." + additionalLink.DestinationField;
                                            }
                                        }
                                    }
                                }

                                break;
                            // Implicit links add no JOIN keyword or table name, only "A.f = B.g
                            // AND ". This leaves a trailing AND after each such link, and TestBD
                            // and usedTables stay unchanged.
                            case "Implicit":
                                statement = statement + link.SourceTable + "." + link.SourceField + " = " + link.DestinationTable + "." + link.DestinationField + " AND ";
                                break;
                        }
                    }
                }
            }

            // A command table whose alias equals its table name appears in the text as "Name
            // Name". That pair is swapped for its command text as a parenthesised subquery, e.g.
            // "(SELECT ...) As Q1". Text for tables aliased differently is not matched.
            foreach (Table table in report.ReportTables)
            {
                if (table.CommandTable == true & table.Connection == Con)
                {
                    // Oracle does not accept AS before a table alias, so only the Oracle form
                    // leaves it out.
                    if (profile.ConnectionType == "Oracle")
                        statement = statement.Replace(table.TableName + " " + table.TableName, "(" + table.CommandText + ") " + table.TableName);
                    else
                        statement = statement.Replace(table.TableName + " " + table.TableName, "(" + table.CommandText + ") As " + table.TableName);
                }
            }

            return statement;
        }

        /// <summary>
        /// Joins top-level sorting nodes as ", &lt;path&gt; &lt;second value&gt;" using the field
        /// path unchanged. Example: nodes (T.A, ASC) and (T.B, DESC) give ", T.A ASC, T.B DESC".
        /// The text keeps its leading separator. Blank paths are skipped, and child nodes are not
        /// read.
        /// </summary>
        private string CreateSortStatement(NorvaVel.Reports.Core.Models.TreeList.TreeList TLSorting)
        {
            string statement = "";
            if (TLSorting?.Nodes == null) 
                return statement;
                
            for (int i = 0; i <= TLSorting.Nodes.Count - 1; i++)
            {
                var node = TLSorting.Nodes[i];
                var fieldPath = Convert.ToString(node.GetValue(0));
                if (!string.IsNullOrWhiteSpace(fieldPath))
                {
                    statement = statement + ", " + fieldPath  + " " + node.GetValue(1)?.ToString();
                }
            }
            return statement;
        }

        /// <summary>
        /// Returns the client-side sort list without its outer separators. It reads the sorting XML
        /// into a tree and builds the list with CreateClientSideSortStatement.
        /// </summary>
        public string GetClientSideSortStatement(ViewInfo report)
        {
            // Load XML
            report.SortingInfo.Position = 0L;
            // The stream was rewound just above because ImportFromXml reads from the current
            // position, and an earlier read may have left it at the end.
            var sortingTreeList = NorvaVel.Reports.Core.Models.TreeList.TreeList.ImportFromXml(report.SortingInfo);
            var statement = CreateClientSideSortStatement(sortingTreeList);
            // A trailing ", " is dropped if present.
            if (statement.EndsWith(", "))
            {
                statement = statement.Substring(0, statement.Length - 2);
            }

            // Each kept node starts with ", ", so this removes the first separator. Example: ",
            // Col1 ASC, Col2 DESC" becomes "Col1 ASC, Col2 DESC".
            if (statement.StartsWith(", "))
            {
                statement = statement.Substring(2);
            }

            return statement;
        }

        /// <summary>
        /// Same as CreateSortStatement, except each key is reduced by GetField to its column part
        /// before the direction is added.
        /// </summary>
        private string CreateClientSideSortStatement(NorvaVel.Reports.Core.Models.TreeList.TreeList TLSorting)
        {
            string statement = "";
            if (TLSorting?.Nodes == null) 
                return statement;
                
            for (int i = 0; i <= TLSorting.Nodes.Count - 1; i++)
            {
                var node = TLSorting.Nodes[i];
                var key = Convert.ToString(node.GetValue(0));
                if (!string.IsNullOrWhiteSpace(key))
                {
                    // Example: key "dbo.Orders.Total" with value "DESC" adds ", Total DESC".
                    statement = statement + ", " + GetField(key, true) + " " + node.GetValue(1)?.ToString();
                }
            }
            return statement;
        }

        /// <summary>
        /// Reduces a dotted field key to one part. Names containing VDMEX are returned whole.
        /// </summary>
        private static string GetField(string Name, bool prefixSchema)
        {
            if (Name.Contains("VDMEX"))
            {
                return Name;
            }

            // With prefixSchema, two-part names give the second part and three or more give the
            // third. "T.C" and "S.T.C" both give "C". A name with no dot has only fields[0], so
            // fields[1] throws IndexOutOfRangeException; callers must pass at least one dot.
            if (prefixSchema)
            {
                var fields = Strings.Split(Name, ".");
                return fields.Length < 3 ? fields[1] : fields[2];
            }

            // Without prefixSchema, the second part is used when present. "T.C" and "S.T.C" give
            // "C" and "T"; "C" stays "C".
            var split = Strings.Split(Name, ".");
            return split.Length > 1 ? split[1] : split[0];
        }

        /// <summary>
        /// Returns the first report table whose TableName matches exactly, or null when none does.
        /// </summary>
        private Table ReturnTable(ViewInfo Report, string TableName)
        {
            for (int i = 0; i <= Report.ReportTables.Count - 1; i++)
            {
                if (Report.ReportTables[i].TableName == TableName)
                    return Report.ReportTables[i];
            }

            return null;
        }

        /// <summary>
        /// Returns the first field of the table whose FieldName matches exactly. It returns null
        /// when the table is null, when it has no field list, or when nothing matches.
        /// </summary>
        public Field ReturnField(ViewInfo report, Table table, string FieldName)
        {
            if ((object)table == null)
            {
                return null;
            }

            if (table.Fields == null)
            {
                return null;
            }

            int FieldCount = table.Fields.Count - 1;
            for (int i = 0; i <= FieldCount; i++)
            {
                if (table.Fields[i].FieldName == FieldName)
                {
                    return table.Fields[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Finds an embedded expression by exact name, casting each list entry to Expression.
        /// Before returning a match, it replaces the "/br" markers in Exp with CRLF line breaks.
        /// </summary>
        public Expression ReturnExpressionFromView(ViewInfo report, string Expression)
        {
            var T = new Expression();
            int n = report.EmbededExpressions.Count - 1;
            for (int i = 0; i <= n; i++)
            {
                T = (Expression)report.EmbededExpressions[i];
                if (T.Name == Expression)
                {
                    // The replacement is done on the object taken from the list, then that same
                    // object is returned.
                    T.Exp = T.Exp.Replace("/br", "\r\n");
                    return T;
                }
            }

            // A name not found gives a new empty Expression rather than null, so callers must
            // check its Name or Exp.
            T = new Expression();
            return T;
        }

        /// <summary>
        /// Builds the filter statement from the view's filter tree and fills every parameter
        /// placeholder. It then rewrites reserved-word matches. Each parameter's QueryValue is
        /// changed along the way.
        /// </summary>
        public string GetExpressionFilterStatement(ViewInfo report, string connectionName, bool MDS, bool MDSExp)
        {
            // Ops starts empty and goes to CreateFilterStatement. The parameter loop below then
            // reads it back through ReturnParameterType.
            var Ops = new List<ParameterOperator>();

            // Get Filtering
            report.FilterInfo.Position = 0L;
            string Statement;
            // FilterInfo was rewound just above so the import starts at the beginning of the
            // stream.
            var tlFilter = NorvaVel.Reports.Core.Models.TreeList.TreeList.ImportFromXml(report.FilterInfo);

            // The flags chosen by mode: MDS with MDSExp passes false, false and false; MDS alone
            // passes true, true and false; non-MDS passes false, false and true.
            if (MDS)
            {
                if (MDSExp)
                {
                    Statement = CreateFilterStatement(report, Ops, false, false, connectionName, false, tlFilter);
                }
                else
                {
                    Statement = CreateFilterStatement(report, Ops, true, true, connectionName, false, tlFilter);
                }
            }
            else
            {
                Statement = CreateFilterStatement(report, Ops, false, false, connectionName, true, tlFilter);
            }

            // Parameters are handled in list order. Replace is plain ordinal text, so a name also
            // matches inside any longer name that contains it.
            int n = report.Parameters.Count - 1;
            for (int i = 0; i <= n; i++)
            {
                var Par = new Parameter();
                Par = report.Parameters[i];
                // ops
                string op;
                // An empty op means Ops holds no operator for this parameter name, and the value
                // is left as it is.
                op = ReturnParameterType(Par.Name, Ops);
                if (op != "")
                {
                    Par.QueryValue = ReturnParameterWithOperator(Par.QueryValue, op);
                }

                // strip quotes from values that contain reserved words
                var reservedWords = new ReservedWords($"{httpContext?.HttpContext?.Request.Scheme}://{httpContext?.HttpContext?.Request.Host}", connectionName, null);
                // The first reserved-word pattern (a case-insensitive regex) that matches the
                // value causes every single quote in it to be removed. The check then stops, so a
                // value is stripped at most once.
                if (Par.QueryValue != null)
                {
                    for (int rq = 0; rq <= reservedWords.ReservedWordsList.Count - 1; rq++)
                    {
                        if (Regex.Match(Par.QueryValue, reservedWords.ReservedWordsList[rq], RegexOptions.IgnoreCase).Success)
                        {
                            Par.QueryValue = Par.QueryValue.Replace("'", "");
                            break;
                        }
                    }
                }

                // A suppressible parameter that still holds its SuppressValue is deleted from the
                // statement.
                if (Par.AllowSuppressSQL)
                {
                    if (Par.QueryValue == Par.SuppressValue)
                    {
                        Statement = Statement.Replace(Par.Name, "");
                    }
                    else
                    {
                        // The order matters here. The name is first swapped for the parameter's
                        // SQL fragment, and the second Replace fills the name appearing inside
                        // that fragment. Example: "AND @P" with SQLStatement "Qty > @P" and
                        // QueryValue "5" gives "AND Qty > 5".
                        Statement = Statement.Replace(Par.Name, Par.SQLStatement);
                        Statement = Statement.Replace(Par.Name, Par.QueryValue);
                    }
                }
                else
                {
                    // When QueryValue is null, string.Replace removes the name instead of
                    // replacing it.
                    Statement = Statement.Replace(Par.Name, Par.QueryValue);
                }
            }

            // Second pass: each reserved word left in the statement is rewritten by
            // NonRangeReservedWords. Any exception is swallowed, and the statement as built up to
            // that point is returned.
            try
            {
                var reservedWords = new ReservedWords($"{httpContext?.HttpContext?.Request.Scheme}://{httpContext?.HttpContext?.Request.Host}", connectionName, null);
                for (int i = 0; i <= reservedWords.ReservedWordsList.Count - 1; i++)
                {
                    var match = Regex.Match(Statement, reservedWords.ReservedWordsList[i], RegexOptions.IgnoreCase);
                    // The regex is re-run on the rewritten statement. The loop ends only once
                    // NonRangeReservedWords leaves no match for this pattern.
                    while (match.Success)
                    {
                        var par = new Parameter();
                        // The parameter whose Value equals the matched text is passed along. When
                        // none matches, a new empty Parameter is passed.
                        for (int j = 0; j <= report.Parameters.Count - 1; j++)
                        {
                            var parameter = report.Parameters[j];
                            if (match.Value == parameter.Value)
                            {
                                par = parameter;
                                break;
                            }
                        }

                        Statement = ReservedWords.NonRangeReservedWords(reservedWords.ReservedWordsList[i], match.Value, par, Statement, false, connectionName, currentUserId, userManager, roleManager);
                        match = Regex.Match(Statement, reservedWords.ReservedWordsList[i], RegexOptions.IgnoreCase);
                    }
                }
            }
            catch (Exception)
            {
            }

            return Statement;
        }

        /// <summary>
        /// Makes one copy of the query per master desk, replacing each VDMMASTERDESK with the desk,
        /// in list order. A query without the placeholder is copied unchanged.
        /// </summary>
        public ArrayList GetMasterListQueries(string query, ViewInfo viewInfo)
        {
            var masterList = new ArrayList();
            foreach (string desk in viewInfo.MasterDeskList)
            {
                // Empty desk entries are skipped. Example: desks "D1", "" and "D2" give two
                // queries.
                if (desk != "")
                {
                    masterList.Add(query.Replace("VDMMASTERDESK", desk));
                }
            }
            return masterList;
        }

        /// <summary>
        /// Builds the inner CROSSJOIN chain for one column group node, following only its first
        /// child. Level counts the CROSSJOINs opened so far. With measures present, every open
        /// CROSSJOIN is left unclosed until the leaf. Without measures, each call closes its own
        /// CROSSJOIN.
        /// </summary>
        private string GetColumnGroupNodeStatement(NorvaVel.Reports.Core.Models.TreeList.TreeList TLMeasures, NorvaVel.Reports.Core.Models.TreeList.TreeListNode Node, int Level)
        {
            if (Node.Nodes.Count > 0)
            {
                if (TLMeasures.Nodes.Count > 0)
                {
                    // The open parenthesis is closed by ReturnParen at the leaf.
                    return "CROSSJOIN(" + Node.GetValue(1)?.ToString() + ".Members,"  + GetColumnGroupNodeStatement(TLMeasures, Node.Nodes[0], Level + 1);
                }
                else
                {
                    return "CROSSJOIN(" + Node.GetValue(1)?.ToString() + ".Members," + GetColumnGroupNodeStatement(TLMeasures, Node.Nodes[0], Level + 1) + ")";
                }
            }
            else
            {
                if (TLMeasures.Nodes.Count > 0)
                {
                    // At the leaf, Level parentheses close the chain of group CROSSJOINs, then the
                    // measures are added and the outer CROSSJOIN from GetColumnsStatement is
                    // closed. Example at Level 2: "D.Members))" then ",[Measures].[Sales])".
                    return Node.GetValue(1)?.ToString() + ".Members" + ReturnParen(Level) + "," + GetMeasuresStatement(TLMeasures) + ")";
                }
                else
                {
                    return Node.GetValue(1)?.ToString() + ".Members)";
                }
            }
        }

        /// <summary>
        /// Returns Level closing parentheses; zero or a negative Level gives "".
        /// </summary>
        private string ReturnParen(int Level)
        {
            var statement = "";
            for (int i = 1; i <= Level; i++)
                statement = statement + ")";
            return statement;
        }

        /// <summary>
        /// Counts the top-level nodes plus each child subtree through GetSubNodeCount. A lone
        /// top-level leaf gives 1, and a root with one leaf child gives 2. The callers compare the
        /// result only with 1, to tell a single-node tree from a larger one.
        /// </summary>
        private int GetNodeCount(NorvaVel.Reports.Core.Models.TreeList.TreeList TL)
        {
            int count = 0;
            foreach (var node in TL.Nodes)
            {
                count++;
                if (node.Nodes.Count > 0)
                {
                    foreach (var childNode in node.Nodes)
                    {
                        count = count + GetSubNodeCount(childNode);
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Counts the node itself, each direct child once, and recurses into children that have
        /// children of their own. Example: a node with one leaf child returns 2.
        /// </summary>
        private int GetSubNodeCount(NorvaVel.Reports.Core.Models.TreeList.TreeListNode Node)
        {
            int count = 0;
            count++;
            foreach (var node in Node.Nodes)
            {
                count++;
                if (node.Nodes.Count > 0)
                {
                    count = count + GetSubNodeCount(node);
                }
            }

            return count;
        }

        /// <summary>
        /// Builds the MDX column axis from the column-group tree and the measures. With no column
        /// groups, the axis is the measures alone. Each top-level node overwrites columns, so the
        /// last qualifying node decides the result.
        /// </summary>
        private string GetColumnsStatement(NorvaVel.Reports.Core.Models.TreeList.TreeList TLColumnGroups, NorvaVel.Reports.Core.Models.TreeList.TreeList TLMeasures)
        {
            var columns = "";
            // With two top-level leaves, nodeCount is 2, neither branch runs, and columns stays
            // "".
            int nodeCount = GetNodeCount(TLColumnGroups);
            if (TLColumnGroups.Nodes.Count > 0)
            {
                foreach (var node in TLColumnGroups.Nodes)
                {
                    if (node.Nodes.Count > 0)
                    {
                        if (TLMeasures.Nodes.Count > 0)
                        {
                            // Example: root R with leaf child C plus measure Sales gives
                            // "CROSSJOIN(CROSSJOIN(R.Members,C.Members),[Measures].[Sales])". The
                            // outer CROSSJOIN is closed by GetColumnGroupNodeStatement at the
                            // leaf.
                            columns = "CROSSJOIN(CROSSJOIN(" + node.GetValue(1)?.ToString() + ".Members," + GetColumnGroupNodeStatement(TLMeasures, node.Nodes[0], 1);
                        }
                        else
                        {
                            columns = "CROSSJOIN(" + node.GetValue(1)?.ToString() + ".Members," + GetColumnGroupNodeStatement(TLMeasures, node.Nodes[0], 1);
                        }
                    }
                    else if (nodeCount <= 1)
                    {
                        // This branch is reached only when this node is the whole tree. It then
                        // gives "CROSSJOIN(R.Members,<measures>)", or "R.Members" when there are
                        // no measures.
                        if (TLMeasures.Nodes.Count > 0)
                        {
                            columns = "CROSSJOIN(" + node.GetValue(1)?.ToString() + ".Members," + GetMeasuresStatement(TLMeasures) + ")";
                        }
                        else
                        {
                            columns = node.GetValue(1)?.ToString() + ".Members";
                        }
                    }
                }
            }
            else
            {
                // Example: no column groups with measures Sales and Cost gives
                // "{[Measures].[Sales],[Measures].[Cost]}".
                columns = GetMeasuresStatement(TLMeasures);
            }

            return columns;
        }

        /// <summary>
        /// Lists each measure node as [Measures].[name], separated by commas. A leading comma is
        /// built and then cut. No measures gives "".
        /// </summary>
        private string GetMeasuresStatement(NorvaVel.Reports.Core.Models.TreeList.TreeList TLMeasures)
        {
            var measures = "";
            foreach (var node in TLMeasures.Nodes)
            {
                measures = measures + ",[Measures].[" + node.GetValue(1)?.ToString() + "]";
            }
            if (measures.Length > 1)
            {
                measures = measures.Substring(1);
            }
            // Braces make several measures an MDX set; a single measure is left unbraced.
            if (TLMeasures.Nodes.Count > 1)
                measures = "{" + measures + "}";
            return measures;
        }

        /// <summary>
        /// Builds the MDX row axis the same way as the columns, using NONEMPTYCROSSJOIN down the
        /// first child of each top-level node. The last qualifying top-level node wins. A lone leaf
        /// counts only when it is the whole tree.
        /// </summary>
        private string GetRowGroupsStatement(NorvaVel.Reports.Core.Models.TreeList.TreeList TLRowGroups)
        {
            var rows = "";
            int nodeCount = GetNodeCount(TLRowGroups);
            foreach (var node in TLRowGroups.Nodes)
            {
                if (node.Nodes.Count > 0)
                {
                    rows = "NONEMPTYCROSSJOIN(" + node.GetValue(1)?.ToString() + ".Members," + GetRowGroupNodeStatement(node.Nodes[0]) + ")";
                }
                else if (nodeCount <= 1)
                {
                    rows = node.GetValue(1)?.ToString() + ".Members";
                }
            }

            return rows;
        }

        /// <summary>
        /// Recurses down the first child only. Example: C with child D and grandchild E gives
        /// "NONEMPTYCROSSJOIN(C.Members,NONEMPTYCROSSJOIN(D.Members,E.Members))".
        /// </summary>
        private string GetRowGroupNodeStatement(NorvaVel.Reports.Core.Models.TreeList.TreeListNode Node)
        {
            if (Node.Nodes.Count > 0)
            {
                return "NONEMPTYCROSSJOIN(" + Node.GetValue(1)?.ToString() + ".Members," + GetRowGroupNodeStatement(Node.Nodes[0]) + ")";
            }
            else
            {
                return Node.GetValue(1)?.ToString() + ".Members";
            }
        }

        /// <summary>
        /// Fills QueryValue from DefaultValue only when QueryValue is exactly "" and a default
        /// exists. A null QueryValue is left untouched.
        /// </summary>
        private void SetUnusedParametersDefaultValue(Parameter parameter)
        {
            if (parameter.QueryValue == "" && parameter.DefaultValue != "")
            {
                // IN defaults are rebuilt as a parenthesised list. Each item is wrapped in
                // ObjectIdentifier for String and DateTime types and left bare otherwise.
                if (parameter.Type == "IN")
                {
                    var defaultValue = parameter.DefaultValue;
                    defaultValue = defaultValue.Replace("(", "");
                    defaultValue = defaultValue.Replace(")", "");
                    // string.Replace throws on an empty old value, so the identifier is stripped
                    // only when one is set.
                    if (parameter.ObjectIdentifier != "")
                    {
                        defaultValue = defaultValue.Replace(parameter.ObjectIdentifier, "");
                    }

                    // Splitting on commas keeps any spaces around the items. Example: "('A','B')"
                    // with identifier "'" becomes "A,B" here, and then "('A','B')" again for
                    // String.
                    string[] Split = defaultValue.Split(",");
                    string newValue = "(";
                    for (int e = 0; e <= Split.Count() - 1; e++)
                    {
                        switch (parameter.DataType ?? "")
                        {
                            case "None":
                                {
                                    if (e == Split.Count() - 1)
                                    {
                                        newValue = newValue + Split[e] + ")";
                                    }
                                    else
                                    {
                                        newValue = newValue + Split[e] + ",";
                                    }

                                    break;
                                }

                            case "String":
                                {
                                    if (e == Split.Count() - 1)
                                    {
                                        newValue = newValue + parameter.ObjectIdentifier + Split[e] + parameter.ObjectIdentifier + ")";
                                    }
                                    else
                                    {
                                        newValue = newValue + parameter.ObjectIdentifier + Split[e] + parameter.ObjectIdentifier + ",";
                                    }

                                    break;
                                }

                            case "DateTime":
                                {
                                    if (e == Split.Count() - 1)
                                    {
                                        newValue = newValue + parameter.ObjectIdentifier + Split[e] + parameter.ObjectIdentifier + ")";
                                    }
                                    else
                                    {
                                        newValue = newValue + parameter.ObjectIdentifier + Split[e] + parameter.ObjectIdentifier + ",";
                                    }

                                    break;
                                }

                            default:
                                {
                                    if (e == Split.Count() - 1)
                                    {
                                        newValue = newValue + Split[e] + ")";
                                    }
                                    else
                                    {
                                        newValue = newValue + Split[e] + ",";
                                    }

                                    break;
                                }
                        }
                    }

                    parameter.QueryValue = newValue;
                }
                else
                {
                    // Scalar defaults are wrapped in ObjectIdentifier for String and DateTime, and
                    // copied as they are for None or any other type.
                    switch (parameter.DataType ?? "")
                    {
                        case "None":
                            {
                                parameter.QueryValue = parameter.DefaultValue;
                                break;
                            }

                        case "String":
                            {
                                parameter.QueryValue = parameter.ObjectIdentifier + parameter.DefaultValue + parameter.ObjectIdentifier;
                                break;
                            }

                        case "DateTime":
                            {
                                parameter.QueryValue = parameter.ObjectIdentifier + parameter.DefaultValue + parameter.ObjectIdentifier;
                                break;
                            }

                        default:
                            {
                                parameter.QueryValue = parameter.DefaultValue;
                                break;
                            }
                    }
                }
            }
        }
    }
}
