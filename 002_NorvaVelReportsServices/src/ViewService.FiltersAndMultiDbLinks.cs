/*
 * Turns a view's designer trees and table links into SQL text: the filter condition, the GROUP BY
 * and summary lists, and the joins of a view spread over several connections.
 * CreateFilterStatement walks the top-level filter nodes, taking each condition from
 * GetNodeStatement and ReturnSubNodeStatement. ProcessValue, together with StandardValue,
 * StandardLike and NumericLiteral, turns a filter value into either a column reference or a
 * literal shaped by the field's type. CreateGroupStatement and CreateSummaryStatement also refill
 * the view's grouped and summary field lists, which GroupService reads when it groups a result
 * client side. CreateMultiDBLinkStatement orders each table's links with OrderTableLinks and
 * writes joins between tables on different connections, naming each table after its connection.
 */
using System;
using System.Collections.Generic;
using NorvaVel.Reports.Core.Models.Tables;
using System.Data.SqlClient;
using NorvaVel.Reports.Core.Models.TreeList;
using NorvaVel.Reports.Core.Models.Views;
using NorvaVel.Reports.Core.Models.Parameters;
using NorvaVel.Reports.Core.Interfaces;
using System.Linq;
using System.Globalization;
using NorvaVel.Reports.Core.Constants;
using Microsoft.VisualBasic;

namespace NorvaVel.Reports.Services
{
    public partial class ViewService : IView
    {
        /// <summary>
        /// Maps a type name to a DataTypes value as an int; ProcessValue uses it for expression
        /// fields, whose type comes as such a name. Bare, SQL-style and System-prefixed names sit
        /// side by side.
        /// </summary>
        private static int ExpDatatype(string Datatype)
        {
            // The name is upper-cased first, so "Int32", "int32" and "INT32" all land on the same
            // case.
            switch (Datatype.ToUpper())
            {
                case "STRING":
                    return (int)DataTypes.TypeString;
                case "DECIMAL":
                    return (int)DataTypes.TypeNumber;
                case "DATETIME":
                    return (int)DataTypes.TypeDateTime;
                case "SYSTEM.BOOLEAN":
                    return (int)DataTypes.TypeBoolean;

                case "INTEGER":
                    return (int)DataTypes.TypeInteger;
                case "BIGINT":
                    return (int)DataTypes.TypeInteger;
                case "BIT":
                    return (int)DataTypes.TypeBoolean;
                case "DATE":
                    return (int)DataTypes.TypeDateTime;
                case "DOUBLE":
                    return (int)DataTypes.TypeNumber;
                case "LONGVARBINARY":
                    return (int)DataTypes.TypeString;
                case "LONGVARCHAR":
                    return (int)DataTypes.TypeString;
                case "NUMERIC":
                    return (int)DataTypes.TypeNumber;
                case "RESULTSET":
                    return (int)DataTypes.TypeString;
                case "SMALLINT":
                    return (int)DataTypes.TypeInteger;
                case "STRUCT":
                    return (int)DataTypes.TypeString;
                case "TIME":
                    return (int)DataTypes.TypeTime;
                case "TIMESTAMP":
                    return (int)DataTypes.TypeTime;
                case "TINYINT":
                    return (int)DataTypes.TypeInteger;
                case "VARBINARY":
                    return (int)DataTypes.TypeBoolean;
                case "VARCHAR":
                    return (int)DataTypes.TypeString;


                // The System-prefixed names map exactly as their bare forms further down do.
                case "SYSTEM.STRING":
                    return (int)DataTypes.TypeString;
                case "SYSTEM.CHAR":
                    return (int)DataTypes.TypeString;
                case "SYSTEM.BYTE":
                    return (int)DataTypes.TypeString;
                case "SYSTEM.DATETIME":
                    return (int)DataTypes.TypeDateTime;
                case "SYSTEM.DOUBLE":
                    return (int)DataTypes.TypeNumber;
                case "SYSTEM.INT16":
                    return (int)DataTypes.TypeInteger;
                case "SYSTEM.INT32":
                    return (int)DataTypes.TypeInteger;
                case "SYSTEM.INT64":
                    return (int)DataTypes.TypeInteger;
                case "SYSTEM.SINGLE":
                    return (int)DataTypes.TypeInteger;
                case "SYSTEM.DECIMAL":
                    return (int)DataTypes.TypeNumber;

                case "CHAR":
                    return (int)DataTypes.TypeString;
                case "BYTE":
                    return (int)DataTypes.TypeString;
                case "INT16":
                    return (int)DataTypes.TypeInteger;
                case "INT32":
                    return (int)DataTypes.TypeInteger;
                case "INT64":
                    return (int)DataTypes.TypeInteger;
                case "SINGLE":
                    return (int)DataTypes.TypeInteger;

                // Unknown
                default:
                    // Any name not listed gives TypeUnknown, which StandardValue's default case
                    // writes through NumericLiteral.
                    return (int)DataTypes.TypeUnknown;

            }
        }

        /// <summary>
        /// Returns the SQL text for one filter value. A value naming a column of the view becomes a
        /// column reference; any other value becomes a literal shaped by the filtered field's type
        /// and by the operator. For example, with UseTableName false, "Orders.Region" for a view
        /// that holds that field gives "Region", and "North" against a string field with "Equals"
        /// gives "'North'".
        /// </summary>
        private string ProcessValue(ViewInfo report, string Value, string Op, string Table, string Field, bool UseTableName)
        {
            // Parameter names beginning with "@" pass through untouched, before any field lookup.
            if (Value.StartsWith("@"))
            {
                return Value;
            }
            var ExpressionData = new Expression();
            // "@VDMEX" marks an expression field. Its type is read from the view's expression only
            // when expressions are embedded; otherwise ExpressionData stays a new Expression.
            if (Table == "@VDMEX")
            {
                if (report.EmbedExpressions == true)
                {
                    ExpressionData = ReturnExpressionFromView(report, Field);
                }
            }
            else
            {
                // A filter on a field the view does not hold keeps its value as written.
                if (ReturnField(report, ReturnTableByAlias(report, Table), Field) == null)
                    return Value;
            }

            string TableAlias = "";
            string ConnectionName = "";
            // The value is tried as a column name. Two dot-separated parts give alias and field,
            // and three parts drop the first ("db.Orders.Region" gives Orders and Region); any
            // other count leaves both empty.
            string[] ValueTableData = Value.Split(Convert.ToChar("."));
            switch (ValueTableData.Length)
            {
                case 2:
                    TableAlias = ValueTableData[0];
                    ConnectionName = ValueTableData[1];
                    break;
                case 3:
                    TableAlias = ValueTableData[1];
                    ConnectionName = ValueTableData[2];
                    break;
            }

            if (ReturnField(report, ReturnTableByAlias(report, TableAlias), ConnectionName) != null)
            {
                // Without table names only the field part is returned; with them the value comes
                // back whole, every part kept.
                if (UseTableName == false)
                {
                    return ConnectionName;
                }

                return Value;
            }
            else
            {
                // The literal's type comes from the filtered field, not from the value: an
                // expression's type name through ExpDatatype, or else the field's DataTypeIndex.
                int DataType = 0;
                if (Table == "@VDMEX")
                    DataType = ExpDatatype(ExpressionData.DataType);
                else
                    DataType = ReturnField(report, ReturnTableByAlias(report, Table), Field).DataTypeIndex;

                // The six comparison operators quote the value by type. The "with" and "contain"
                // operators hand StandardLike a position word, the same for the plain and the
                // "Does not" form, so both produce the same value text. The two null tests need no
                // value and give an empty string.
                switch (Op)
                {
                    case "Equals":
                        return StandardValue(Value, DataType);
                    case "Does not equal":
                        return StandardValue(Value, DataType);
                    case "Less than":
                        return StandardValue(Value, DataType);
                    case "Less than or equal to":
                        return StandardValue(Value, DataType);
                    case "Greater than":
                        return StandardValue(Value, DataType);
                    case "Greater than or equal to":
                        return StandardValue(Value, DataType);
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
                    case "Is null":
                        return "";
                    case "Is not null":
                        return "";
                }
            }

            // An operator not matched above returns the value unchanged.
            return Value;
        }
        /// <summary>
        /// Builds a literal for a comparison. Strings and times lose every single quote and are
        /// wrapped in one pair, so "O'Neil" gives "'ONeil'". Integers and every type without its
        /// own case go through NumericLiteral.
        /// </summary>
        private string StandardValue(string Value, int Datatype)
        {
            // A local set to true, so dates always take the conversion branch below.
            bool EnableOracleTimeConversion = true;
            switch (Datatype)
            {
                case (int)DataTypes.TypeString:
                    return "'" + Value.Replace("'", "") + "'";
                case (int)DataTypes.TypeDateTime:
                    if (EnableOracleTimeConversion)
                    {
                        // VB Strings.Replace over the whole text, binary comparison: every single
                        // quote is removed.
                        string DateString = Strings.Replace(Value, "'", "", 1, -1, CompareMethod.Binary);
                        // A null from the replace gives an empty string, not a quoted value.
                        if (DateString == null)
                        {
                            return "";
                        }
                        else if (Information.IsDate(DateString) == false)
                        {
                            // Text that Information.IsDate rejects is passed on quoted, without
                            // conversion.
                            return "'" + DateString + "'";
                        }
                        else
                        {
                            // Convert.ToDateTime reads the text under the current culture, and
                            // .Date drops the time of day, so the literal always has the
                            // yyyy-MM-dd form whatever order the user typed.
                            return "'" + System.Convert.ToDateTime(DateString).Date.ToString("yyyy-MM-dd") + "'";
                        }
                    }
                    else
                    {
                        return "'" + Value.Replace("'", "") + "'";
                    }
                case (int)DataTypes.TypeTime:
                    return "'" + Value.Replace("'", "") + "'";
                case (int)DataTypes.TypeInteger:
                    return NumericLiteral(Value);
                default:
                    return NumericLiteral(Value);
            }
        }

        /// <summary>
        /// Strips single quotes and outer spaces, then writes the text bare if it parses as an
        /// invariant-culture decimal under NumberStyles.Float (sign, decimal point, exponent), and
        /// quoted otherwise. " 12.5 " gives "12.5" and "1e3" gives "1e3", but "1,000" (Float allows
        /// no thousands separator) and "abc" come back quoted.
        /// </summary>
        private static string NumericLiteral(string Value)
        {
            string Number = Value.Replace("'", "").Trim();
            if (decimal.TryParse(Number, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            {
                return Number;
            }

            return "'" + Number + "'";
        }

        /// <summary>
        /// Builds the filter text from the top-level nodes of TLFilter. GetNodeStatement gives a
        /// node's condition as item 0 and, as item 1, the word that joins it to the next node
        /// ("And" or "Or", as the trimming below expects). The first kept node opens a parenthesis
        /// and the last one closes it, and each entry is led by a space: nodes A (And) and B give "
        /// (A And\r\n B)".
        /// </summary>
        private string CreateFilterStatement(ViewInfo report, List<ParameterOperator> parametersWithTypes, bool ExcludeExpressions, bool UseTableName, string Con, bool ExcludeConnection, TreeList TLFilter)
        {
            var NodeList = new List<string>();
            string VDMStatement = "";
            // A tree with no node list gives an empty string, which stands for no filter.
            if (TLFilter.Nodes == null)
            {
                return VDMStatement;
            }

            // Becomes true once any node handled so far carried the link "Or".
            bool OrClauseUsed = false;
            for (int Loop = 0; Loop <= TLFilter.Nodes.Count - 1; Loop++)
            {
                TreeListNode Node = TLFilter.Nodes[Loop];
                // Column 3 of a filter node holds its link word; only "Or" is tested here.
                string LinkText = (string)NodesExtensions.GetValue(Node, 3);
                List<string> NodeStatement = GetNodeStatement(report, parametersWithTypes, Node, ExcludeExpressions, UseTableName, Con, ExcludeConnection);
                // When GetNodeStatement returns null, the node adds no condition of its own and
                // the else branch below decides what happens to the rest.
                if (NodeStatement != null)
                {
                    if (Loop == 0)
                    {
                        if (Node == NodesExtensions.LastNode(TLFilter.Nodes))
                        {
                            // A lone node with children puts its condition and
                            // ReturnSubNodeStatement's condition in one more pair of parentheses,
                            // "((A And C))"; if the children give null, only "(A)" is kept.
                            if (Node.Nodes.Count > 0)
                            {
                                var SubNodeStatement = ReturnSubNodeStatement(report, parametersWithTypes, Node, ExcludeExpressions, UseTableName, Con, ExcludeConnection);
                                if (SubNodeStatement == null)
                                {
                                    NodeList.Add("(" + NodeStatement[0] + ")");
                                }
                                else
                                {
                                    NodeList.Add("((" + NodeStatement[0] + " " + NodeStatement[1] + " " + SubNodeStatement[0] + "))");
                                }
                            }
                            else
                            {
                                NodeList.Add("(" + NodeStatement[0] + ")");
                            }
                        }
                        else
                        {
                            // A first node with followers leaves its parenthesis open and ends
                            // with its joining word and a line break. With children the result is
                            // "((A And C) Or\r\n", where the children's joining word links on to
                            // the next node.
                            if (Node.Nodes.Count > 0)
                            {
                                var SubNodeStatement = ReturnSubNodeStatement(report, parametersWithTypes, Node, ExcludeExpressions, UseTableName, Con, ExcludeConnection);
                                if (SubNodeStatement == null)
                                {
                                    NodeList.Add("(" + NodeStatement[0] + " " + NodeStatement[1] + "\r\n");
                                }
                                else
                                {
                                    NodeList.Add("((" + NodeStatement[0] + " " + NodeStatement[1] + " " + SubNodeStatement[0] + ") " + SubNodeStatement[1] + "\r\n");
                                }
                            }
                            else
                            {
                                NodeList.Add("(" + NodeStatement[0] + " " + NodeStatement[1] + "\r\n");
                            }
                        }
                    }
                    else
                    {
                        // The last node closes the parenthesis the first node opened, so "B)"
                        // follows "(A And\r\n".
                        if (Node == NodesExtensions.LastNode(TLFilter.Nodes))
                        {
                            if (Node.Nodes.Count > 0)
                            {
                                var SubNodeStatement = ReturnSubNodeStatement(report, parametersWithTypes, Node, ExcludeExpressions, UseTableName, Con, ExcludeConnection);
                                if (SubNodeStatement == null)
                                {
                                    NodeList.Add(NodeStatement[0] + ")");
                                }
                                else
                                {
                                    NodeList.Add("(" + NodeStatement[0] + " " + NodeStatement[1] + " " + SubNodeStatement[0] + "))");
                                }
                            }
                            else
                            {
                                NodeList.Add(NodeStatement[0] + ")");
                            }
                        }
                        else
                        {
                            // Middle nodes add their condition and joining word with no
                            // parenthesis of their own, apart from the one wrapping their
                            // children.
                            if (Node.Nodes.Count > 0)
                            {
                                var SubNodeStatement = ReturnSubNodeStatement(report, parametersWithTypes, Node, ExcludeExpressions, UseTableName, Con, ExcludeConnection);
                                if (SubNodeStatement == null)
                                {
                                    NodeList.Add(NodeStatement[0] + " " + NodeStatement[1] + "\r\n");
                                }
                                else
                                {
                                    NodeList.Add("(" + NodeStatement[0] + " " + NodeStatement[1] + " " + SubNodeStatement[0] + ") " + SubNodeStatement[1] + "\r\n");
                                }
                            }
                            else
                            {
                                NodeList.Add(NodeStatement[0] + " " + NodeStatement[1] + "\r\n");
                            }
                        }
                    }
                }
                else
                {
                    // A node without a condition after an earlier "Or" link drops the whole
                    // filter. A lone first node without one also gives no filter, and a first node
                    // without one that has followers leaves a bare "(" so the closing parenthesis
                    // still pairs.
                    if (LinkText == "Or" & OrClauseUsed == true)
                    {
                        return "";
                    }
                    else
                    {
                        if (Loop == 0)
                        {
                            if (Node == NodesExtensions.LastNode(TLFilter.Nodes))
                            {
                                return "";
                            }
                            else
                            {
                                NodeList.Add("(");
                            }
                        }
                    }
                }

                // The flag is set after the node is handled, so the null check above sees only the
                // links of earlier nodes.
                if (LinkText == "Or")
                {
                    OrClauseUsed = true;
                }
            }

            List<int> VariableNodes = new List<int>();
            // Each entry, with every parenthesis removed, is passed to IsVariableFilter; the
            // indexes of those that match are treated differently when the entries are joined.
            for (int Loop = 0; Loop <= NodeList.Count - 1; Loop++)
            {
                string VariableData = NodeList[Loop].Replace("(", "");
                VariableData = VariableData.Replace(")", "");
                if (IsVariableFilter(VariableData, report) == true)
                {
                    VariableNodes.Add(Loop);
                }
            }

            if (VariableNodes.Count > 0)
            {
                for (int Loop = 0; Loop <= NodeList.Count - 1; Loop++)
                {
                    bool IsVariable = false;
                    for (int VariableLoop = 0; VariableLoop <= VariableNodes.Count - 1; VariableLoop++)
                    {
                        if (VariableNodes[VariableLoop] == Loop)
                        {
                            IsVariable = true;
                        }
                    }

                    // Before a matching entry, the text built so far loses its trailing "And\r\n"
                    // or "Or\r\n" together with the space before it (6 and 5 characters), so that
                    // entry follows the previous condition with no joining word.
                    if (IsVariable)
                    {
                        if (VDMStatement.EndsWith("And\r\n"))
                        {
                            VDMStatement = VDMStatement.Substring(0, VDMStatement.Length - 6);
                        }
                        else if (VDMStatement.EndsWith("Or\r\n"))
                        {
                            VDMStatement = VDMStatement.Substring(0, VDMStatement.Length - 5);
                        }

                        VDMStatement = VDMStatement + " " + NodeList[Loop];
                    }
                    else
                    {
                        VDMStatement = VDMStatement + " " + NodeList[Loop];
                    }
                }
            }
            else
            {
                // With no matching entries, every entry is simply appended after a space.
                for (int Loop = 0; Loop <= NodeList.Count - 1; Loop++)
                {
                    VDMStatement = VDMStatement + " " + NodeList[Loop];
                }
            }

            // A trailing joining word remains when the last node gave no condition. It is cut and
            // the parenthesis the first entry opened is closed, so " (A And\r\n" becomes " (A)".
            if (VDMStatement.EndsWith("And\r\n"))
            {
                VDMStatement = VDMStatement.Substring(0, VDMStatement.Length - 6) + ")";
            }
            else if (VDMStatement.EndsWith("Or\r\n"))
            {
                VDMStatement = VDMStatement.Substring(0, VDMStatement.Length - 5) + ")";
            }

            // A bare " (" from an empty first node, or the text " ( = )", gives an empty string.
            if (VDMStatement == " (")
            {
                VDMStatement = "";
            }
            else if (VDMStatement == " ( = )")
            {
                VDMStatement = "";
            }

            return VDMStatement;
        }

        /// <summary>
        /// Lists the distinct non-empty connection names of the report's fields in first-seen
        /// order; a report whose fields share one connection gives one name.
        /// </summary>
        public List<string> ReportConnections(ViewInfo report)
        {
            var Connections = new List<string>();
            for (int Loop = 0; Loop <= report.ReportFields.Count - 1; Loop++)
            {
                if (Connections.Contains(report.ReportFields[Loop].Connection) == false & report.ReportFields[Loop].Connection != "")
                {
                    Connections.Add(report.ReportFields[Loop].Connection);
                }
            }

            return Connections;
        }

        /// <summary>
        /// The same list as ReportConnections, written as a static method so that the static
        /// UpdateReportDatabase can call it.
        /// </summary>
        static List<string> RetrieveReportConnections(ViewInfo report)
        {
            var Connections = new List<string>();
            for (int Loop = 0; Loop <= report.ReportFields.Count - 1; Loop++)
            {
                if (Connections.Contains(report.ReportFields[Loop].Connection) == false & report.ReportFields[Loop].Connection != "")
                {
                    Connections.Add(report.ReportFields[Loop].Connection);
                }
            }

            return Connections;
        }

        /// <summary>
        /// Points every report field, linked field and table of the view at con, but only when the
        /// fields name at most one connection; a view across several connections keeps its own. An
        /// exception ends the loops where they are and is not passed on, so assignments already
        /// made stay.
        /// </summary>
        static void UpdateReportDatabase(ViewInfo viewInfo, string con)
        {
            try
            {
                if (RetrieveReportConnections(viewInfo).Count <= 1)
                {
                    foreach (var field in viewInfo.ReportFields)
                    {
                        field.Connection = con;
                    }

                    foreach (var field in viewInfo.MDSLinkedFields)
                    {
                        field.Connection = con;
                    }

                    foreach (var table in viewInfo.ReportTables)
                    {
                        table.Connection = con;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Rebuilds viewInfo.VDMCSGroupedFieldsName from the grouping nodes (column 0 the field, 1
        /// the option, 2 the returned name) and returns the fields comma-joined with a trailing
        /// comma, such as "Orders.Region,Orders.Year,".
        /// </summary>
        static string CreateGroupStatement(TreeList TLGrouping, ViewInfo viewInfo)
        {
            string GroupBySQL = "";
            // The list is reset before the null check, so a tree without nodes leaves GroupService
            // no groups rather than those of an earlier call.
            viewInfo.VDMCSGroupedFieldsName = new List<VGroup>();
            if (TLGrouping.Nodes == null)
            {
                return GroupBySQL;
            }

            for (int Loop = 0; Loop <= TLGrouping.Nodes.Count - 1; Loop++)
            {
                TreeListNode Node = TLGrouping.Nodes[Loop];
                // Nodes with an empty field are skipped in both the list and the returned text.
                if ((string)NodesExtensions.GetValue(Node, 0) != "")
                {
                    VGroup GroupData = new VGroup()
                    {
                        Value = (string)NodesExtensions.GetValue(Node, 0),
                        SelectedOption = (string)NodesExtensions.GetValue(Node, 1),
                        ReturnedName = (string)NodesExtensions.GetValue(Node, 2),
                    };
                    viewInfo.VDMCSGroupedFieldsName.Add(GroupData);
                    GroupBySQL = GroupBySQL + GroupData.Value + ",";
                }
            }

            return GroupBySQL;
        }

        /// <summary>
        /// Rebuilds viewInfo.VDMCSSummaryFieldsName the same way, with column 1 holding the
        /// function, and returns the summary expressions comma-joined with a trailing comma. The
        /// list is reset even when there are no nodes.
        /// </summary>
        static string CreateSummaryStatement(TreeList TLSummary, ViewInfo viewInfo)
        {
            string SummarySQL = "";
            viewInfo.VDMCSSummaryFieldsName = new List<VSummary>();
            if (TLSummary.Nodes == null)
            {
                return SummarySQL;
            }

            for (int Loop = 0; Loop <= TLSummary.Nodes.Count - 1; Loop++)
            {
                TreeListNode Node = TLSummary.Nodes[Loop];
                if ((string)NodesExtensions.GetValue(Node, 0) != "")
                {
                    VSummary SummaryData = new VSummary()
                    {
                        Value = (string)NodesExtensions.GetValue(Node, 0),
                        SelectedFunction = (string)NodesExtensions.GetValue(Node, 1),
                        ReturnedName = (string)NodesExtensions.GetValue(Node, 2),
                    };
                    // Without a returned name, ColumnName is the upper-cased function and field,
                    // so "sum" over "Orders.Total" gives "SUM(Orders.Total)". GroupService names
                    // its summary column by ColumnName, so it matches the column the server would
                    // return.
                    if (SummaryData.ReturnedName == "")
                    {
                        SummaryData.ColumnName = SummaryData.SelectedFunction.ToUpper() + "(" + SummaryData.Value + ")";

                        SummarySQL = SummarySQL + SummaryData.SelectedFunction.ToUpper() + "(" + SummaryData.Value + "),";
                    }
                    else
                    {
                        // With a returned name Total, the text is "SUM(Orders.Total) As Total,"
                        // and ColumnName is Total.
                        SummaryData.ColumnName = SummaryData.ReturnedName;

                        SummarySQL = SummarySQL + SummaryData.SelectedFunction.ToUpper() + "(" + SummaryData.Value + ") As " + SummaryData.ReturnedName + ",";
                    }

                    viewInfo.VDMCSSummaryFieldsName.Add(SummaryData);
                }
            }

            return SummarySQL;
        }

        /// <summary>
        /// Two links count as the same when source table, destination table, source field and
        /// destination field all match; Type and Operand are not compared.
        /// </summary>
        private bool CheckIfLinkAlreadyAdded(List<TableLink> OrderedLinks, TableLink Link)
        {
            for (int Loop = 0; Loop <= OrderedLinks.Count - 1; Loop++)
            {
                if (Link.SourceTable == OrderedLinks[Loop].SourceTable & Link.DestinationTable == OrderedLinks[Loop].DestinationTable & Link.SourceField == OrderedLinks[Loop].SourceField & Link.DestinationField == OrderedLinks[Loop].DestinationField)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Appends the table's links to OrderedLinks, each followed at once by the other links
        /// between the same source and destination tables, skipping any already present. Links [A
        /// to B on f1, A to C on g, A to B on f2] come out as [f1, f2, g].
        /// CreateMultiDBLinkStatement needs the links of one pair to be adjacent so they join into
        /// one ON clause.
        /// </summary>
        private List<TableLink> OrderTableLinks(List<TableLink> OrderedLinks, Table table)
        {
            for (int Loop = 0; Loop <= table.Links.Count - 1; Loop++)
            {
                if (CheckIfLinkAlreadyAdded(OrderedLinks, table.Links[Loop]) == false)
                {
                    OrderedLinks.Add(table.Links[Loop]);
                }

                for (int Inner = 0; Inner <= table.Links.Count - 1; Inner++)
                {
                    if (table.Links[Loop].SourceTable == table.Links[Inner].SourceTable & table.Links[Loop].DestinationTable == table.Links[Inner].DestinationTable)
                    {
                        if (CheckIfLinkAlreadyAdded(OrderedLinks, table.Links[Inner]) == false)
                        {
                            OrderedLinks.Add(table.Links[Inner]);
                        }
                    }
                }
            }

            return OrderedLinks;
        }

        /// <summary>
        /// True when a link joins the same pair of names as the link handled just before it.
        /// </summary>
        private bool CheckPreviousTables(string PreviousSourceTable, string PreviousDestinationTable, string SourceTable, string DestinationTable)
        {
            if (PreviousSourceTable == SourceTable & PreviousDestinationTable == DestinationTable)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Collects, from every source table other than CurrentTable (compared by TableName), the
        /// links whose destination is the same as Link's; with no such table the list is empty.
        /// </summary>
        private List<TableLink> GetAdditionalDestinationTableLinks(TableLink Link, Table CurrentTable, ViewInfo report)
        {
            var TableLinks = new List<TableLink>();
            for (int Loop = 0; Loop <= report.VDMSourceTables.Count - 1; Loop++)
            {
                if (CurrentTable.TableName != report.VDMSourceTables[Loop].TableName)
                {
                    for (int Inner = 0; Inner <= report.VDMSourceTables[Loop].Links.Count - 1; Inner++)
                    {
                        if (report.VDMSourceTables[Loop].Links[Inner].DestinationTable == Link.DestinationTable)
                        {
                            TableLinks.Add(report.VDMSourceTables[Loop].Links[Inner]);
                        }
                    }
                }
            }
            return TableLinks;
        }

        /// <summary>
        /// The same search as GetAdditionalDestinationTableLinks over CurrentReport;
        /// CreateMultiDBLinkStatement calls this one.
        /// </summary>
        private List<TableLink> GetAdditionalDestinationVoVTableLinks(TableLink Link, Table CurrentTable, ViewInfo CurrentReport)
        {
            var TableLinks = new List<TableLink>();
            for (int Loop = 0; Loop <= CurrentReport.VDMSourceTables.Count - 1; Loop++)
            {
                if (CurrentTable.TableName != CurrentReport.VDMSourceTables[Loop].TableName)
                {
                    for (int Inner = 0; Inner <= CurrentReport.VDMSourceTables[Loop].Links.Count - 1; Inner++)
                    {
                        if (CurrentReport.VDMSourceTables[Loop].Links[Inner].DestinationTable == Link.DestinationTable)
                        {
                            TableLinks.Add(CurrentReport.VDMSourceTables[Loop].Links[Inner]);
                        }
                    }
                }
            }
            return TableLinks;
        }

        /// <summary>
        /// Gives the column-name prefix for a VoV job whose ViewName equals Table, followed by "_"
        /// and the job's settings Type. With Type T, "Sales.vdm" gives "Sales_T" and "data.csv"
        /// gives "data_csv_T". No matching job gives an empty string.
        /// </summary>
        private string SetVoVName(ViewInfo Report, string Table)
        {
            string VoVName = "";
            for (int Loop = 0; Loop <= Report.VoVJobs.Count - 1; Loop++)
            {
                if (Report.VoVJobs[Loop].ViewName == Table)
                {
                    // The ".VDM" test is done on the upper-cased name, so any case of the
                    // extension counts.
                    if (Report.VoVJobs[Loop].ViewName.ToUpper().EndsWith(".VDM"))
                    {
                        return System.IO.Path.GetFileNameWithoutExtension(Report.VoVJobs[Loop].ViewName) + "_" + Report.VoVJobs[Loop].VoVViewSettings.Type;
                    }
                    else
                    {
                        return System.IO.Path.GetFileName(Report.VoVJobs[Loop].ViewName).Replace(".", "_") + "_" + Report.VoVJobs[Loop].VoVViewSettings.Type;
                    }
                }
            }
            return VoVName;
        }

        /// <summary>
        /// Writes the join text for tables held on different connections. Each table is named after
        /// its connection as "[#connection]", and only links whose two tables are on different
        /// connections produce text. Tables on c1 and c2 linked Equal on Id = AId give "[#c1] INNER
        /// JOIN [#c2] ON [#c1].[Id] = [#c2].[AId]".
        /// </summary>
        public string CreateMultiDBLinkStatement(ViewInfo CurrentReport)
        {
            // First is shared by all tables, so only the first join of the whole statement starts
            // with its source table. TablesUsed holds the destination aliases already joined.
            bool First = true;
            List<string> TablesUsed = new List<string>();
            string JoinStatement = "";


            foreach (Table table in CurrentReport.VDMSourceTables)
            {
                // The previous pair is reset for each source table, so a link never extends an ON
                // clause started by another table's links.
                string PreviousSourceTable = "";
                string PreviousDestinationTable = "";
                List<TableLink> OrderedLinks = new List<TableLink>();

                OrderedLinks = OrderTableLinks(OrderedLinks, table);
                foreach (TableLink Link in OrderedLinks)
                {
                    // Links from other tables into the same destination. Their fields are named
                    // "[prefix_field]" with the SetVoVName prefix of their tables and are added to
                    // each ON clause this link writes.
                    List<TableLink> AdditionalTableLinks = GetAdditionalDestinationVoVTableLinks(Link, table, CurrentReport);
                    Table SourceTable = ReturnTableByAlias(CurrentReport, Link.SourceTable);
                    // VoVName is set on the Table objects themselves and depends only on the
                    // connection, so two tables on one connection get the same name.
                    SourceTable.VoVName = "[#" + SourceTable.Connection + "]";
                    Table DestinationTable = ReturnTableByAlias(CurrentReport, Link.DestinationTable);
                    DestinationTable.VoVName = "[#" + DestinationTable.Connection + "]";
                    string SourceField = "[" + Link.SourceField + "]";
                    string DestinationField = "[" + Link.DestinationField + "]";
                    // Links inside one connection write nothing here.
                    if (SourceTable.Connection != DestinationTable.Connection)
                    {
                        switch (Link.Type)
                        {
                            case "Equal":
                                // A link between the same pair as the last one extends that ON
                                // clause with its Operand. After the example above, a link on Code
                                // with Operand "AND" adds " AND [#c1].[Code] = [#c2].[Code]".
                                if (CheckPreviousTables(PreviousSourceTable, PreviousDestinationTable, SourceTable.VoVName, DestinationTable.VoVName))
                                {
                                    JoinStatement = JoinStatement + " " + Link.Operand + " " + SourceTable.VoVName + "." + SourceField + " = " + DestinationTable.VoVName + "." + DestinationField;
                                    TablesUsed.Add(Link.DestinationTable);
                                    if (AdditionalTableLinks.Count > 0)
                                    {
                                        foreach (TableLink AdditinalLink in AdditionalTableLinks)
                                        {
                                            string AdditinalSourceField = "[" + SetVoVName(CurrentReport, AdditinalLink.SourceTable) + "_" + AdditinalLink.SourceField + "]";
                                            string AdditinalDestinationField = "[" + SetVoVName(CurrentReport, AdditinalLink.DestinationTable) + "_" + AdditinalLink.DestinationField + "]";
                                            JoinStatement = JoinStatement + " " + AdditinalLink.Operand + " " + SourceTable.VoVName + "." + AdditinalSourceField + " = " + DestinationTable.VoVName + "." + AdditinalDestinationField;
                                        }
                                    }
                                }
                                else
                                {
                                    // This link's pair becomes the one the next link is compared
                                    // with, whether or not it writes a join.
                                    PreviousSourceTable = SourceTable.VoVName;
                                    PreviousDestinationTable = DestinationTable.VoVName;
                                    if (First == true)
                                    {
                                        First = false;
                                        // The first join names both sides; every later join names
                                        // only its destination.
                                        JoinStatement = JoinStatement + SourceTable.VoVName + " INNER JOIN " + DestinationTable.VoVName + " ON " + SourceTable.VoVName + "." + SourceField + " = " + DestinationTable.VoVName + "." + DestinationField;
                                        TablesUsed.Add(Link.DestinationTable);
                                        if (AdditionalTableLinks.Count > 0)
                                        {
                                            foreach (TableLink AdditinalLink in AdditionalTableLinks)
                                            {
                                                string AdditinalSourceField = "[" + SetVoVName(CurrentReport, AdditinalLink.SourceTable) + "_" + AdditinalLink.SourceField + "]";
                                                string AdditinalDestinationField = "[" + SetVoVName(CurrentReport, AdditinalLink.DestinationTable) + "_" + AdditinalLink.DestinationField + "]";
                                                JoinStatement = JoinStatement + " " + AdditinalLink.Operand + " " + SourceTable.VoVName + "." + AdditinalSourceField + " = " + DestinationTable.VoVName + "." + AdditinalDestinationField;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // A later link into an alias already joined writes
                                        // nothing, its additional links included.
                                        if (TablesUsed.Contains(Link.DestinationTable) == false)
                                        {
                                            JoinStatement = JoinStatement + " INNER JOIN " + DestinationTable.VoVName + " ON " + SourceTable.VoVName + "." + SourceField + " = " + DestinationTable.VoVName + "." + DestinationField;
                                            TablesUsed.Add(Link.DestinationTable);
                                            if (AdditionalTableLinks.Count > 0)
                                            {
                                                foreach (TableLink AdditinalLink in AdditionalTableLinks)
                                                {
                                                    string AdditinalSourceField = "[" + SetVoVName(CurrentReport, AdditinalLink.SourceTable) + "_" + AdditinalLink.SourceField + "]";
                                                    string AdditinalDestinationField = "[" + SetVoVName(CurrentReport, AdditinalLink.DestinationTable) + "_" + AdditinalLink.DestinationField + "]";
                                                    JoinStatement = JoinStatement + " " + AdditinalLink.Operand + " " + SourceTable.VoVName + "." + AdditinalSourceField + " = " + DestinationTable.VoVName + "." + AdditinalDestinationField;
                                                }
                                            }
                                        }
                                    }
                                }

                                break;
                            // Left follows the same steps as Equal, writing LEFT JOIN.
                            case "Left":
                                if (CheckPreviousTables(PreviousSourceTable, PreviousDestinationTable, SourceTable.VoVName, DestinationTable.VoVName))
                                {
                                    JoinStatement = JoinStatement + " " + Link.Operand + " " + SourceTable.VoVName + "." + SourceField + " = " + DestinationTable.VoVName + "." + DestinationField;
                                    TablesUsed.Add(Link.DestinationTable);
                                    if (AdditionalTableLinks.Count > 0)
                                    {
                                        foreach (TableLink AdditinalLink in AdditionalTableLinks)
                                        {
                                            string AdditinalSourceField = "[" + SetVoVName(CurrentReport, AdditinalLink.SourceTable) + "_" + AdditinalLink.SourceField + "]";
                                            string AdditinalDestinationField = "[" + SetVoVName(CurrentReport, AdditinalLink.DestinationTable) + "_" + AdditinalLink.DestinationField + "]";
                                            JoinStatement = JoinStatement + " " + AdditinalLink.Operand + " " + SourceTable.VoVName + "." + AdditinalSourceField + " = " + DestinationTable.VoVName + "." + AdditinalDestinationField;
                                        }
                                    }
                                }
                                else
                                {
                                    PreviousSourceTable = SourceTable.VoVName;
                                    PreviousDestinationTable = DestinationTable.VoVName;
                                    if (First == true)
                                    {
                                        First = false;
                                        JoinStatement = JoinStatement + SourceTable.VoVName + " LEFT JOIN " + DestinationTable.VoVName + " ON " + SourceTable.VoVName + "." + SourceField + " = " + DestinationTable.VoVName + "." + DestinationField;
                                        TablesUsed.Add(Link.DestinationTable);
                                        if (AdditionalTableLinks.Count > 0)
                                        {
                                            foreach (TableLink AdditinalLink in AdditionalTableLinks)
                                            {
                                                string AdditinalSourceField = "[" + SetVoVName(CurrentReport, AdditinalLink.SourceTable) + "_" + AdditinalLink.SourceField + "]";
                                                string AdditinalDestinationField = "[" + SetVoVName(CurrentReport, AdditinalLink.DestinationTable) + "_" + AdditinalLink.DestinationField + "]";
                                                JoinStatement = JoinStatement + " " + AdditinalLink.Operand + " " + SourceTable.VoVName + "." + AdditinalSourceField + " = " + DestinationTable.VoVName + "." + AdditinalDestinationField;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (TablesUsed.Contains(Link.DestinationTable) == false)
                                        {
                                            JoinStatement = JoinStatement + " LEFT JOIN " + DestinationTable.VoVName + " ON " + SourceTable.VoVName + "." + SourceField + " = " + DestinationTable.VoVName + "." + DestinationField;
                                            TablesUsed.Add(Link.DestinationTable);
                                            if (AdditionalTableLinks.Count > 0)
                                            {
                                                foreach (TableLink AdditinalLink in AdditionalTableLinks)
                                                {
                                                    string AdditinalSourceField = "[" + SetVoVName(CurrentReport, AdditinalLink.SourceTable) + "_" + AdditinalLink.SourceField + "]";
                                                    string AdditinalDestinationField = "[" + SetVoVName(CurrentReport, AdditinalLink.DestinationTable) + "_" + AdditinalLink.DestinationField + "]";
                                                    JoinStatement = JoinStatement + " " + AdditinalLink.Operand + " " + SourceTable.VoVName + "." + AdditinalSourceField + " = " + DestinationTable.VoVName + "." + AdditinalDestinationField;
                                                }
                                            }
                                        }
                                    }
                                }
                                break;
                            // Right follows the same steps as Equal, writing RIGHT JOIN.
                            case "Right":
                                if (CheckPreviousTables(PreviousSourceTable, PreviousDestinationTable, SourceTable.VoVName, DestinationTable.VoVName))
                                {
                                    JoinStatement = JoinStatement + " " + Link.Operand + " " + SourceTable.VoVName + "." + SourceField + " = " + DestinationTable.VoVName + "." + DestinationField;
                                    TablesUsed.Add(Link.DestinationTable);
                                    if (AdditionalTableLinks.Count > 0)
                                    {
                                        foreach (TableLink AdditinalLink in AdditionalTableLinks)
                                        {
                                            string AdditinalSourceField = "[" + SetVoVName(CurrentReport, AdditinalLink.SourceTable) + "_" + AdditinalLink.SourceField + "]";
                                            string AdditinalDestinationField = "[" + SetVoVName(CurrentReport, AdditinalLink.DestinationTable) + "_" + AdditinalLink.DestinationField + "]";
                                            JoinStatement = JoinStatement + " " + AdditinalLink.Operand + " " + SourceTable.VoVName + "." + AdditinalSourceField + " = " + DestinationTable.VoVName + "." + AdditinalDestinationField;
                                        }
                                    }
                                }
                                else
                                {
                                    PreviousSourceTable = SourceTable.VoVName;
                                    PreviousDestinationTable = DestinationTable.VoVName;
                                    if (First == true)
                                    {
                                        First = false;
                                        JoinStatement = JoinStatement + SourceTable.VoVName + " RIGHT JOIN " + DestinationTable.VoVName + " ON " + SourceTable.VoVName + "." + SourceField + " = " + DestinationTable.VoVName + "." + DestinationField;
                                        TablesUsed.Add(Link.DestinationTable);
                                        if (AdditionalTableLinks.Count > 0)
                                        {
                                            foreach (TableLink AdditinalLink in AdditionalTableLinks)
                                            {
                                                string AdditinalSourceField = "[" + SetVoVName(CurrentReport, AdditinalLink.SourceTable) + "_" + AdditinalLink.SourceField + "]";
                                                string AdditinalDestinationField = "[" + SetVoVName(CurrentReport, AdditinalLink.DestinationTable) + "_" + AdditinalLink.DestinationField + "]";
                                                JoinStatement = JoinStatement + " " + AdditinalLink.Operand + " " + SourceTable.VoVName + "." + AdditinalSourceField + " = " + DestinationTable.VoVName + "." + AdditinalDestinationField;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (TablesUsed.Contains(Link.DestinationTable) == false)
                                        {
                                            JoinStatement = JoinStatement + " RIGHT JOIN " + DestinationTable.VoVName + " ON " + SourceTable.VoVName + "." + SourceField + " = " + DestinationTable.VoVName + "." + DestinationField;
                                            TablesUsed.Add(Link.DestinationTable);
                                            if (AdditionalTableLinks.Count > 0)
                                            {
                                                foreach (TableLink AdditinalLink in AdditionalTableLinks)
                                                {
                                                    string AdditinalSourceField = "[" + SetVoVName(CurrentReport, AdditinalLink.SourceTable) + "_" + AdditinalLink.SourceField + "]";
                                                    string AdditinalDestinationField = "[" + SetVoVName(CurrentReport, AdditinalLink.DestinationTable) + "_" + AdditinalLink.DestinationField + "]";
                                                    JoinStatement = JoinStatement + " " + AdditinalLink.Operand + " " + SourceTable.VoVName + "." + AdditinalSourceField + " = " + DestinationTable.VoVName + "." + AdditinalDestinationField;
                                                }
                                            }
                                        }
                                    }
                                }
                                break;
                            // Full follows the same steps as Equal, writing FULL JOIN.
                            case "Full":
                                if (CheckPreviousTables(PreviousSourceTable, PreviousDestinationTable, SourceTable.VoVName, DestinationTable.VoVName))
                                {
                                    JoinStatement = JoinStatement + " " + Link.Operand + " " + SourceTable.VoVName + "." + SourceField + " = " + DestinationTable.VoVName + "." + DestinationField;
                                    TablesUsed.Add(Link.DestinationTable);
                                    if (AdditionalTableLinks.Count > 0)
                                    {
                                        foreach (TableLink AdditinalLink in AdditionalTableLinks)
                                        {
                                            string AdditinalSourceField = "[" + SetVoVName(CurrentReport, AdditinalLink.SourceTable) + "_" + AdditinalLink.SourceField + "]";
                                            string AdditinalDestinationField = "[" + SetVoVName(CurrentReport, AdditinalLink.DestinationTable) + "_" + AdditinalLink.DestinationField + "]";
                                            JoinStatement = JoinStatement + " " + AdditinalLink.Operand + " " + SourceTable.VoVName + "." + AdditinalSourceField + " = " + DestinationTable.VoVName + "." + AdditinalDestinationField;
                                        }
                                    }
                                }
                                else
                                {
                                    PreviousSourceTable = SourceTable.VoVName;
                                    PreviousDestinationTable = DestinationTable.VoVName;
                                    if (First == true)
                                    {
                                        First = false;
                                        JoinStatement = JoinStatement + SourceTable.VoVName + " FULL JOIN " + DestinationTable.VoVName + " ON " + SourceTable.VoVName + "." + SourceField + " = " + DestinationTable.VoVName + "." + DestinationField;
                                        TablesUsed.Add(Link.DestinationTable);
                                        if (AdditionalTableLinks.Count > 0)
                                        {
                                            foreach (TableLink AdditinalLink in AdditionalTableLinks)
                                            {
                                                string AdditinalSourceField = "[" + SetVoVName(CurrentReport, AdditinalLink.SourceTable) + "_" + AdditinalLink.SourceField + "]";
                                                string AdditinalDestinationField = "[" + SetVoVName(CurrentReport, AdditinalLink.DestinationTable) + "_" + AdditinalLink.DestinationField + "]";
                                                JoinStatement = JoinStatement + " " + AdditinalLink.Operand + " " + SourceTable.VoVName + "." + AdditinalSourceField + " = " + DestinationTable.VoVName + "." + AdditinalDestinationField;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (TablesUsed.Contains(Link.DestinationTable) == false)
                                        {
                                            JoinStatement = JoinStatement + " FULL JOIN " + DestinationTable.VoVName + " ON " + SourceTable.VoVName + "." + SourceField + " = " + DestinationTable.VoVName + "." + DestinationField;
                                            TablesUsed.Add(Link.DestinationTable);
                                            if (AdditionalTableLinks.Count > 0)
                                            {
                                                foreach (TableLink AdditinalLink in AdditionalTableLinks)
                                                {
                                                    string AdditinalSourceField = "[" + SetVoVName(CurrentReport, AdditinalLink.SourceTable) + "_" + AdditinalLink.SourceField + "]";
                                                    string AdditinalDestinationField = "[" + SetVoVName(CurrentReport, AdditinalLink.DestinationTable) + "_" + AdditinalLink.DestinationField + "]";
                                                    JoinStatement = JoinStatement + " " + AdditinalLink.Operand + " " + SourceTable.VoVName + "." + AdditinalSourceField + " = " + DestinationTable.VoVName + "." + AdditinalDestinationField;
                                                }
                                            }
                                        }
                                    }
                                }
                                break;
                            // Implicit links write a plain condition ending in " AND ", with no
                            // JOIN keyword, no pair check and no additional links.
                            case "Implicit":
                                JoinStatement = JoinStatement + SourceTable.VoVName + "." + SourceField + " = " + DestinationTable.VoVName + "." + DestinationField + " AND ";
                                break;
                        }
                    }
                }
            }


            // Only the last " AND " left by an Implicit link is cut: "[#c1].[x] = [#c2].[y] AND "
            // becomes "[#c1].[x] = [#c2].[y]".
            if (JoinStatement.EndsWith(" AND "))
                JoinStatement = JoinStatement.Substring(0, JoinStatement.Length - 5);


            return JoinStatement;
        }
    }
}
