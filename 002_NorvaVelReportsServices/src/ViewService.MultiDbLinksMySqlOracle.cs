/*
 * Builds the join text that links tables held on different connections of a report view, once with
 * MySQL backtick quoting and once with Oracle double-quote quoting. Each method walks the report's
 * VDMSourceTables, asks OrderTableLinks for each table's links, and resolves both aliases of every
 * link to Table objects through ReturnTableByAlias. Only links whose two tables sit on different
 * connections produce text, and the join text names each table by its connection. A link whose
 * pair CheckPreviousTables accepts extends the current ON clause with its operand; any other link
 * opens a new JOIN unless its destination alias was already joined. Each method keeps its tracking
 * state in locals that start fresh on every call, and relies on the helper methods of this partial
 * class.
 */
using System.Collections.Generic;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models.Tables;
using NorvaVel.Reports.Core.Models.Views;

namespace NorvaVel.Reports.Services
{
    public partial class ViewService : IView
    {
        /// <summary>
        /// Returns the cross-connection join text for MySQL. The result is an empty string when the
        /// report has no source tables, or when no link both joins two different connections and
        /// carries a recognised type. Example: a single Equal link from a table on connection
        /// Sales, field Id, to a table on connection Crm, field CustId, yields "`Sales` INNER JOIN
        /// `Crm` ON `Sales`.`Id` = `Crm`.`CustId`".
        /// </summary>
        public string CreateMySQLMultiDBLinkStatement(ViewInfo CurrentReport)
        {
            // Cleared by the first join written anywhere in the call, across all source tables.
            // Only that first join starts with the source table name; every later join appends
            // just its keyword and destination. Implicit links and continuation conditions leave
            // this flag as it is.
            bool IsFirstLink = true;
            // Destination aliases already written into the text, kept for the whole call rather
            // than per source table. A new JOIN is skipped when its destination is listed here.
            // The continuation path adds to it as well, so an alias can be listed more than once,
            // which Contains handles without trouble.
            List<string> JoinedTables = new List<string>();
            // Accumulated result. Every branch appends to it, and only the trailing " AND " left
            // by Implicit links is trimmed after the loops.
            string MySQLMultiDBString = "";
            foreach (Table VDMSourceTable in CurrentReport.VDMSourceTables)
            {
                // The last pair that opened or was considered for a join starts empty for each
                // source table. CheckPreviousTables therefore compares the first link of every
                // source table against two empty strings, and a continuation cannot reach back
                // into the links of an earlier source table.
                string LastSourceName = "";
                string LastDestName = "";
                // The empty list created here is handed to OrderTableLinks and replaced by its
                // return value. The loop below follows that returned order, and the order decides
                // which link opens a join and which one can continue it.
                List<TableLink> SortedTableLinks = new List<TableLink>();
                SortedTableLinks = OrderTableLinks(SortedTableLinks, VDMSourceTable);
                // Each link is handled in one pass: resolve both tables, set their connection
                // names, then write text according to its type and the tracking state built so
                // far.
                foreach (TableLink TableLink in SortedTableLinks)
                {
                    // Gathered for every link before the connection check, so it is also fetched
                    // for links that end up writing nothing. The list is only read in the branches
                    // that write join text.
                    List<TableLink> AdditionalDestinationVoVTableLinks = GetAdditionalDestinationVoVTableLinks(TableLink, VDMSourceTable, CurrentReport);
                    // The source alias is resolved to its Table, and VoVName on that returned
                    // object is set to its connection in backticks. For example, connection Sales
                    // gives `Sales`, so in this text tables are named by connection, not by alias.
                    Table SourceTable = ReturnTableByAlias(CurrentReport, TableLink.SourceTable);
                    SourceTable.VoVName = "`" + SourceTable.Connection + "`";
                    // The destination side is resolved and named the same way. Both names are set
                    // before the comparison below and are the names written into every condition
                    // of this link.
                    Table DestinationTable = ReturnTableByAlias(CurrentReport, TableLink.DestinationTable);
                    DestinationTable.VoVName = "`" + DestinationTable.Connection + "`";
                    // Link field names are wrapped in backticks exactly as stored, with no table
                    // prefix. The prefix is added when the condition is written; for example,
                    // SourceField Id becomes `Id` and is written as `Sales`.`Id`.
                    string LeftLinkField = "`" + TableLink.SourceField + "`";
                    string RightLinkField = "`" + TableLink.DestinationField + "`";
                    // Links between two tables on the same connection are passed over entirely:
                    // nothing is appended and no tracking state changes. The comparison is an
                    // ordinal string equality, so connection names that differ only in case count
                    // as different.
                    if (SourceTable.Connection != DestinationTable.Connection)
                    {
                        // A type value matching none of the cases adds nothing and changes no
                        // state. Equal, Left, Right and Full share one layout and differ only in
                        // the JOIN keyword; Implicit writes a bare condition.
                        switch (TableLink.Type)
                        {
                            // Equal links are written as INNER JOIN.
                            case "Equal":
                                // When CheckPreviousTables accepts the current pair against the
                                // last recorded pair, the link becomes one more condition on the
                                // preceding ON clause instead of a new join. For example, with
                                // Operand AND it appends " AND `Sales`.`Code` = `Crm`.`Code`".
                                if (CheckPreviousTables(LastSourceName, LastDestName, SourceTable.VoVName, DestinationTable.VoVName) == true)
                                {
                                    // The operand is taken from the link as stored and placed
                                    // between the existing clause and the new condition, with one
                                    // space on each side; no JOIN keyword is written, so the
                                    // link's own type has no effect on this text.
                                    MySQLMultiDBString = (MySQLMultiDBString + " " + (TableLink.Operand + (" " + (SourceTable.VoVName + ("." + (LeftLinkField + (" = " + (DestinationTable.VoVName + ("." + RightLinkField)))))))));
                                    // Recorded even though no new JOIN was written here, so a
                                    // later link ending at the same alias will not open a second
                                    // join for it.
                                    JoinedTables.Add(TableLink.DestinationTable);
                                    // Each additional link adds one more condition to the clause
                                    // just extended, in the order
                                    // GetAdditionalDestinationVoVTableLinks returned them.
                                    if (AdditionalDestinationVoVTableLinks.Count > 0)
                                    {
                                        foreach (TableLink AdditionalDestinationVoVTableLink in AdditionalDestinationVoVTableLinks)
                                        {
                                            // Each additional field name joins the name SetVoVName
                                            // returns for the additional link's table to that
                                            // link's field with an underscore, inside a single
                                            // pair of backticks. For example, V1 and Code give
                                            // `V1_Code`.
                                            string AdditionalLeftLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.SourceTable) + ("_" + (AdditionalDestinationVoVTableLink.SourceField + "`"))));
                                            string AdditionalRightLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.DestinationTable) + ("_" + (AdditionalDestinationVoVTableLink.DestinationField + "`"))));
                                            // The condition is qualified by the outer link's
                                            // source and destination connection names, not by the
                                            // additional link's own tables. For example, it
                                            // appends " AND `Sales`.`V1_Code` = `Crm`.`V2_Ref`"
                                            // when that link's Operand is AND.
                                            MySQLMultiDBString = MySQLMultiDBString + " " + AdditionalDestinationVoVTableLink.Operand + " " + SourceTable.VoVName + "." + AdditionalLeftLinkField + " = " + DestinationTable.VoVName + "." + AdditionalRightLinkField;
                                        }
                                    }

                                    // Moves on to the next link of the current source table. The
                                    // last pair is not updated on this path, so several
                                    // continuations in a row are all compared against the pair
                                    // that opened the join.
                                    continue;
                                }

                                // Reaching this point means a new join is considered. The pair is
                                // recorded before the duplicate check below, so it changes even
                                // when that check suppresses the join and nothing is written.
                                LastSourceName = SourceTable.VoVName;
                                LastDestName = DestinationTable.VoVName;
                                // The first join of the whole result names both tables. It is
                                // appended with no leading space, so the returned text begins
                                // directly with the source connection name.
                                if (IsFirstLink == true)
                                {
                                    IsFirstLink = false;
                                    // Example: "`Sales` INNER JOIN `Crm` ON `Sales`.`Id` =
                                    // `Crm`.`CustId`". Later joins attach to the right of this
                                    // text.
                                    MySQLMultiDBString = MySQLMultiDBString + SourceTable.VoVName + " INNER JOIN " + DestinationTable.VoVName + " ON " + SourceTable.VoVName + "." + LeftLinkField + " = " + DestinationTable.VoVName + "." + RightLinkField;
                                    // From here on the destination alias counts as joined for
                                    // every later link in the call, including links of other
                                    // source tables.
                                    JoinedTables.Add(TableLink.DestinationTable);
                                    // The additional conditions are appended straight after the ON
                                    // condition just written, so they belong to this first join.
                                    if (AdditionalDestinationVoVTableLinks.Count > 0)
                                    {
                                        foreach (TableLink AdditionalDestinationVoVTableLink in AdditionalDestinationVoVTableLinks)
                                        {
                                            string AdditionalLeftLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.SourceTable) + ("_" + (AdditionalDestinationVoVTableLink.SourceField + "`"))));
                                            string AdditionalRightLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.DestinationTable) + ("_" + (AdditionalDestinationVoVTableLink.DestinationField + "`"))));
                                            MySQLMultiDBString = MySQLMultiDBString + " " + AdditionalDestinationVoVTableLink.Operand + " " + SourceTable.VoVName + "." + AdditionalLeftLinkField + " = " + DestinationTable.VoVName + "." + AdditionalRightLinkField;
                                        }
                                    }
                                }
                                else if (!JoinedTables.Contains(TableLink.DestinationTable))
                                {
                                    // A later join writes only the keyword and destination, so its
                                    // source connection must already be present in the text. For
                                    // example, " INNER JOIN `Ops` ON `Crm`.`OpsId` = `Ops`.`Id`".
                                    // When the destination alias is already listed, this branch is
                                    // skipped and the link writes nothing, including its
                                    // additional conditions.
                                    MySQLMultiDBString = MySQLMultiDBString + " INNER JOIN " + DestinationTable.VoVName + " ON " + SourceTable.VoVName + "." + LeftLinkField + " = " + DestinationTable.VoVName + "." + RightLinkField;
                                    // Listing the destination here keeps a second link into the
                                    // same alias from adding another INNER JOIN for it.
                                    JoinedTables.Add(TableLink.DestinationTable);
                                    if (AdditionalDestinationVoVTableLinks.Count > 0)
                                    {
                                        foreach (TableLink AdditionalDestinationVoVTableLink in AdditionalDestinationVoVTableLinks)
                                        {
                                            string AdditionalLeftLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.SourceTable) + ("_" + (AdditionalDestinationVoVTableLink.SourceField + "`"))));
                                            string AdditionalRightLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.DestinationTable) + ("_" + (AdditionalDestinationVoVTableLink.DestinationField + "`"))));
                                            MySQLMultiDBString = MySQLMultiDBString + " " + AdditionalDestinationVoVTableLink.Operand + " " + SourceTable.VoVName + "." + AdditionalLeftLinkField + " = " + DestinationTable.VoVName + "." + AdditionalRightLinkField;
                                        }
                                    }
                                }

                                // Leaving the switch has the same effect as the continue
                                // statements, because nothing follows the switch inside the link
                                // loop.
                                break;
                            // Left links follow the Equal layout with LEFT JOIN as the keyword.
                            // The link's source connection is written on the left of the keyword,
                            // so its rows are the ones kept when no match exists.
                            case "Left":
                                // The continuation path is the same as for Equal. A Left link
                                // accepted here only extends whatever ON clause came before it,
                                // whatever keyword that clause was written with.
                                if (CheckPreviousTables(LastSourceName, LastDestName, SourceTable.VoVName, DestinationTable.VoVName) == true)
                                {
                                    // Example with Operand AND: " AND `Sales`.`Region` =
                                    // `Crm`.`Region`" appended to the clause in progress.
                                    MySQLMultiDBString = (MySQLMultiDBString + " " + (TableLink.Operand + (" " + (SourceTable.VoVName + ("." + (LeftLinkField + (" = " + (DestinationTable.VoVName + ("." + RightLinkField)))))))));
                                    // The alias is recorded on this path too, so a later Left link
                                    // into the same destination will not open a join of its own.
                                    JoinedTables.Add(TableLink.DestinationTable);
                                    if (AdditionalDestinationVoVTableLinks.Count > 0)
                                    {
                                        // One condition is appended for each additional link, in
                                        // list order, each attached with its own operand.
                                        foreach (TableLink AdditionalDestinationVoVTableLink in AdditionalDestinationVoVTableLinks)
                                        {
                                            string AdditionalLeftLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.SourceTable) + ("_" + (AdditionalDestinationVoVTableLink.SourceField + "`"))));
                                            string AdditionalRightLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.DestinationTable) + ("_" + (AdditionalDestinationVoVTableLink.DestinationField + "`"))));
                                            MySQLMultiDBString = MySQLMultiDBString + " " + AdditionalDestinationVoVTableLink.Operand + " " + SourceTable.VoVName + "." + AdditionalLeftLinkField + " = " + DestinationTable.VoVName + "." + AdditionalRightLinkField;
                                        }
                                    }

                                    // Skips to the next link without touching the last recorded
                                    // pair.
                                    continue;
                                }

                                // The pair is recorded before the duplicate check, exactly as in
                                // the Equal case, so a later continuation test compares against
                                // this Left link's pair.
                                LastSourceName = SourceTable.VoVName;
                                LastDestName = DestinationTable.VoVName;
                                // Whether the first join of the call came from an Equal link or
                                // this Left link, only one link ever writes the leading source
                                // name.
                                if (IsFirstLink == true)
                                {
                                    IsFirstLink = false;
                                    // Example: "`Sales` LEFT JOIN `Crm` ON `Sales`.`Id` =
                                    // `Crm`.`CustId`" as the opening text of the result.
                                    MySQLMultiDBString = MySQLMultiDBString + SourceTable.VoVName + " LEFT JOIN " + DestinationTable.VoVName + " ON " + SourceTable.VoVName + "." + LeftLinkField + " = " + DestinationTable.VoVName + "." + RightLinkField;
                                    JoinedTables.Add(TableLink.DestinationTable);
                                    if (AdditionalDestinationVoVTableLinks.Count > 0)
                                    {
                                        // The conditions appended here attach to the LEFT JOIN
                                        // just written.
                                        foreach (TableLink AdditionalDestinationVoVTableLink in AdditionalDestinationVoVTableLinks)
                                        {
                                            string AdditionalLeftLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.SourceTable) + ("_" + (AdditionalDestinationVoVTableLink.SourceField + "`"))));
                                            string AdditionalRightLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.DestinationTable) + ("_" + (AdditionalDestinationVoVTableLink.DestinationField + "`"))));
                                            MySQLMultiDBString = MySQLMultiDBString + " " + AdditionalDestinationVoVTableLink.Operand + " " + SourceTable.VoVName + "." + AdditionalLeftLinkField + " = " + DestinationTable.VoVName + "." + AdditionalRightLinkField;
                                        }
                                    }
                                }
                                else if (!JoinedTables.Contains(TableLink.DestinationTable))
                                {
                                    // Appends " LEFT JOIN " with the destination and its
                                    // condition. This relies on the source connection already
                                    // appearing earlier in the text.
                                    MySQLMultiDBString = MySQLMultiDBString + " LEFT JOIN " + DestinationTable.VoVName + " ON " + SourceTable.VoVName + "." + LeftLinkField + " = " + DestinationTable.VoVName + "." + RightLinkField;
                                    // Later links whose destination is this alias fall through to
                                    // no output unless CheckPreviousTables accepts them as a
                                    // continuation.
                                    JoinedTables.Add(TableLink.DestinationTable);
                                    if (AdditionalDestinationVoVTableLinks.Count > 0)
                                    {
                                        // These conditions become part of this LEFT JOIN's ON
                                        // clause, because nothing else has been appended since it
                                        // was written.
                                        foreach (TableLink AdditionalDestinationVoVTableLink in AdditionalDestinationVoVTableLinks)
                                        {
                                            string AdditionalLeftLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.SourceTable) + ("_" + (AdditionalDestinationVoVTableLink.SourceField + "`"))));
                                            string AdditionalRightLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.DestinationTable) + ("_" + (AdditionalDestinationVoVTableLink.DestinationField + "`"))));
                                            MySQLMultiDBString = MySQLMultiDBString + " " + AdditionalDestinationVoVTableLink.Operand + " " + SourceTable.VoVName + "." + AdditionalLeftLinkField + " = " + DestinationTable.VoVName + "." + AdditionalRightLinkField;
                                        }
                                    }
                                }

                                // Ends the Left case; control returns to the link loop.
                                break;
                            // Right links use RIGHT JOIN with the same layout. The link's source
                            // still appears before the keyword, so rows of the destination
                            // connection are the ones kept.
                            case "Right":
                                // The continuation check works exactly as for the other join
                                // types; an accepted Right link writes no RIGHT JOIN keyword.
                                if (CheckPreviousTables(LastSourceName, LastDestName, SourceTable.VoVName, DestinationTable.VoVName) == true)
                                {
                                    // Example with Operand OR: " OR `Sales`.`Alt` = `Crm`.`Alt`"
                                    // appended to the clause in progress.
                                    MySQLMultiDBString = (MySQLMultiDBString + " " + (TableLink.Operand + (" " + (SourceTable.VoVName + ("." + (LeftLinkField + (" = " + (DestinationTable.VoVName + ("." + RightLinkField)))))))));
                                    JoinedTables.Add(TableLink.DestinationTable);
                                    if (AdditionalDestinationVoVTableLinks.Count > 0)
                                    {
                                        // Each additional condition is qualified by this link's
                                        // two connection names, as in the other cases.
                                        foreach (TableLink AdditionalDestinationVoVTableLink in AdditionalDestinationVoVTableLinks)
                                        {
                                            string AdditionalLeftLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.SourceTable) + ("_" + (AdditionalDestinationVoVTableLink.SourceField + "`"))));
                                            string AdditionalRightLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.DestinationTable) + ("_" + (AdditionalDestinationVoVTableLink.DestinationField + "`"))));
                                            MySQLMultiDBString = MySQLMultiDBString + " " + AdditionalDestinationVoVTableLink.Operand + " " + SourceTable.VoVName + "." + AdditionalLeftLinkField + " = " + DestinationTable.VoVName + "." + AdditionalRightLinkField;
                                        }
                                    }

                                    // Continues with the next link; the last pair stays as it was.
                                    continue;
                                }

                                // The recorded pair becomes the reference for CheckPreviousTables
                                // on the next link of this source table.
                                LastSourceName = SourceTable.VoVName;
                                LastDestName = DestinationTable.VoVName;
                                if (IsFirstLink == true)
                                {
                                    IsFirstLink = false;
                                    // Example: "`Sales` RIGHT JOIN `Crm` ON `Sales`.`Id` =
                                    // `Crm`.`CustId`" opening the result.
                                    MySQLMultiDBString = MySQLMultiDBString + SourceTable.VoVName + " RIGHT JOIN " + DestinationTable.VoVName + " ON " + SourceTable.VoVName + "." + LeftLinkField + " = " + DestinationTable.VoVName + "." + RightLinkField;
                                    JoinedTables.Add(TableLink.DestinationTable);
                                    if (AdditionalDestinationVoVTableLinks.Count > 0)
                                    {
                                        foreach (TableLink AdditionalDestinationVoVTableLink in AdditionalDestinationVoVTableLinks)
                                        {
                                            string AdditionalLeftLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.SourceTable) + ("_" + (AdditionalDestinationVoVTableLink.SourceField + "`"))));
                                            string AdditionalRightLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.DestinationTable) + ("_" + (AdditionalDestinationVoVTableLink.DestinationField + "`"))));
                                            MySQLMultiDBString = MySQLMultiDBString + " " + AdditionalDestinationVoVTableLink.Operand + " " + SourceTable.VoVName + "." + AdditionalLeftLinkField + " = " + DestinationTable.VoVName + "." + AdditionalRightLinkField;
                                        }
                                    }
                                }
                                else if (!JoinedTables.Contains(TableLink.DestinationTable))
                                {
                                    // Appends " RIGHT JOIN " with the destination and its
                                    // condition when the destination alias has not been joined
                                    // yet.
                                    MySQLMultiDBString = MySQLMultiDBString + " RIGHT JOIN " + DestinationTable.VoVName + " ON " + SourceTable.VoVName + "." + LeftLinkField + " = " + DestinationTable.VoVName + "." + RightLinkField;
                                    JoinedTables.Add(TableLink.DestinationTable);
                                    if (AdditionalDestinationVoVTableLinks.Count > 0)
                                    {
                                        // Appended after the RIGHT JOIN condition, so they extend
                                        // its ON clause.
                                        foreach (TableLink AdditionalDestinationVoVTableLink in AdditionalDestinationVoVTableLinks)
                                        {
                                            string AdditionalLeftLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.SourceTable) + ("_" + (AdditionalDestinationVoVTableLink.SourceField + "`"))));
                                            string AdditionalRightLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.DestinationTable) + ("_" + (AdditionalDestinationVoVTableLink.DestinationField + "`"))));
                                            MySQLMultiDBString = MySQLMultiDBString + " " + AdditionalDestinationVoVTableLink.Operand + " " + SourceTable.VoVName + "." + AdditionalLeftLinkField + " = " + DestinationTable.VoVName + "." + AdditionalRightLinkField;
                                        }
                                    }
                                }

                                // Ends the Right case.
                                break;
                            // Full links use FULL JOIN with the same layout and the same tracking
                            // rules as the other three join types.
                            case "Full":
                                // An accepted Full link writes no FULL JOIN keyword, only an extra
                                // condition on the clause in progress.
                                if (CheckPreviousTables(LastSourceName, LastDestName, SourceTable.VoVName, DestinationTable.VoVName) == true)
                                {
                                    // Example with Operand AND: " AND `Sales`.`Key` =
                                    // `Crm`.`Key`".
                                    MySQLMultiDBString = (MySQLMultiDBString + " " + (TableLink.Operand + (" " + (SourceTable.VoVName + ("." + (LeftLinkField + (" = " + (DestinationTable.VoVName + ("." + RightLinkField)))))))));
                                    JoinedTables.Add(TableLink.DestinationTable);
                                    if (AdditionalDestinationVoVTableLinks.Count > 0)
                                    {
                                        foreach (TableLink AdditionalDestinationVoVTableLink in AdditionalDestinationVoVTableLinks)
                                        {
                                            string AdditionalLeftLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.SourceTable) + ("_" + (AdditionalDestinationVoVTableLink.SourceField + "`"))));
                                            string AdditionalRightLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.DestinationTable) + ("_" + (AdditionalDestinationVoVTableLink.DestinationField + "`"))));
                                            MySQLMultiDBString = MySQLMultiDBString + " " + AdditionalDestinationVoVTableLink.Operand + " " + SourceTable.VoVName + "." + AdditionalLeftLinkField + " = " + DestinationTable.VoVName + "." + AdditionalRightLinkField;
                                        }
                                    }

                                    // Moves to the next link; neither the first-link flag nor the
                                    // last pair changes on this path.
                                    continue;
                                }

                                // Recorded before the first-link and duplicate checks, as in the
                                // other join types.
                                LastSourceName = SourceTable.VoVName;
                                LastDestName = DestinationTable.VoVName;
                                if (IsFirstLink == true)
                                {
                                    IsFirstLink = false;
                                    // Example: "`Sales` FULL JOIN `Crm` ON `Sales`.`Id` =
                                    // `Crm`.`CustId`" as the opening text.
                                    MySQLMultiDBString = MySQLMultiDBString + SourceTable.VoVName + " FULL JOIN " + DestinationTable.VoVName + " ON " + SourceTable.VoVName + "." + LeftLinkField + " = " + DestinationTable.VoVName + "." + RightLinkField;
                                    JoinedTables.Add(TableLink.DestinationTable);
                                    if (AdditionalDestinationVoVTableLinks.Count > 0)
                                    {
                                        foreach (TableLink AdditionalDestinationVoVTableLink in AdditionalDestinationVoVTableLinks)
                                        {
                                            string AdditionalLeftLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.SourceTable) + ("_" + (AdditionalDestinationVoVTableLink.SourceField + "`"))));
                                            string AdditionalRightLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.DestinationTable) + ("_" + (AdditionalDestinationVoVTableLink.DestinationField + "`"))));
                                            MySQLMultiDBString = MySQLMultiDBString + " " + AdditionalDestinationVoVTableLink.Operand + " " + SourceTable.VoVName + "." + AdditionalLeftLinkField + " = " + DestinationTable.VoVName + "." + AdditionalRightLinkField;
                                        }
                                    }
                                }
                                else if (!JoinedTables.Contains(TableLink.DestinationTable))
                                {
                                    // Appends " FULL JOIN " with the destination and its
                                    // condition, unless the destination alias was joined earlier
                                    // in the call.
                                    MySQLMultiDBString = MySQLMultiDBString + " FULL JOIN " + DestinationTable.VoVName + " ON " + SourceTable.VoVName + "." + LeftLinkField + " = " + DestinationTable.VoVName + "." + RightLinkField;
                                    JoinedTables.Add(TableLink.DestinationTable);
                                    if (AdditionalDestinationVoVTableLinks.Count > 0)
                                    {
                                        foreach (TableLink AdditionalDestinationVoVTableLink in AdditionalDestinationVoVTableLinks)
                                        {
                                            string AdditionalLeftLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.SourceTable) + ("_" + (AdditionalDestinationVoVTableLink.SourceField + "`"))));
                                            string AdditionalRightLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.DestinationTable) + ("_" + (AdditionalDestinationVoVTableLink.DestinationField + "`"))));
                                            MySQLMultiDBString = MySQLMultiDBString + " " + AdditionalDestinationVoVTableLink.Operand + " " + SourceTable.VoVName + "." + AdditionalLeftLinkField + " = " + DestinationTable.VoVName + "." + AdditionalRightLinkField;
                                        }
                                    }
                                }

                                // Ends the Full case.
                                break;
                            // Implicit links skip the previous-pair check, the joined list, the
                            // last pair and the first-link flag, and their additional links are
                            // never written.
                            case "Implicit":
                                // Appends a bare equality with a trailing separator. For example,
                                // "`Sales`.`Id` = `Crm`.`CustId` AND ". Nothing is inserted before
                                // it, so it attaches directly to whatever text came before.
                                MySQLMultiDBString = MySQLMultiDBString + SourceTable.VoVName + "." + LeftLinkField + " = " + DestinationTable.VoVName + "." + RightLinkField + " AND ";
                                break;
                        }
                    }
                }
            }

            // Only one trailing separator is removed; 5 is the length of " AND ". Example: two
            // Implicit links give "a = b AND c = d AND ", which becomes "a = b AND c = d". If the
            // last link written was a join, nothing is trimmed.
            if (MySQLMultiDBString.EndsWith(" AND "))
            {
                MySQLMultiDBString = MySQLMultiDBString.Substring(0, (MySQLMultiDBString.Length - 5));
            }

            // Returns the text as built, which may be empty, with no surrounding keyword such as
            // FROM or WHERE.
            return MySQLMultiDBString;
        }

        /// <summary>
        /// Returns the same structure as the MySQL method, with connection names and link fields in
        /// double quotes. Example: an Equal link from connection Sales, field Id, to connection
        /// Crm, field CustId, gives "Sales" INNER JOIN "Crm" ON "Sales"."Id" = "Crm"."CustId". The
        /// result is empty under the same conditions.
        /// </summary>
        public string CreateOracleMultiDBLinkStatement(ViewInfo CurrentReport)
        {
            // Cleared by the first join written in the call. Implicit links and continuations do
            // not clear it, so the first real join still writes its source name even after
            // Implicit text.
            bool IsFirstLink = true;
            // Destination aliases joined so far in this call, compared with exact string equality
            // by Contains.
            List<string> JoinedTables = new List<string>();
            // Result text. The Implicit trailing-separator trim after the loops is the only edit
            // made to it other than appending.
            string OracleMultiDBString = "";
            foreach (Table VDMSourceTable in CurrentReport.VDMSourceTables)
            {
                // Reset per source table, so CheckPreviousTables never links a condition to a join
                // opened for a previous source table.
                string LastSourceName = "";
                string LastDestName = "";
                // OrderTableLinks receives a fresh empty list and its return value drives the
                // loop, so it decides the order in which links open or continue joins.
                List<TableLink> SortedTableLinks = new List<TableLink>();
                SortedTableLinks = OrderTableLinks(SortedTableLinks, VDMSourceTable);
                foreach (TableLink TableLink in SortedTableLinks)
                {
                    // Fetched for every link, including same-connection links that write nothing.
                    List<TableLink> AdditionalDestinationVoVTableLinks = GetAdditionalDestinationVoVTableLinks(TableLink, VDMSourceTable, CurrentReport);
                    Table SourceTable = ReturnTableByAlias(CurrentReport, TableLink.SourceTable);
                    // Oracle quoted identifiers are case-sensitive, so connection Sales is written
                    // as "Sales" and must match that exact case in the database.
                    SourceTable.VoVName = "\"" + SourceTable.Connection + "\"";
                    Table DestinationTable = ReturnTableByAlias(CurrentReport, TableLink.DestinationTable);
                    // The destination connection is quoted the same way, and both names are fixed
                    // before the connection comparison.
                    DestinationTable.VoVName = "\"" + DestinationTable.Connection + "\"";
                    // Field names are wrapped in double quotes exactly as stored; for example,
                    // CustId becomes "CustId" and matches only that exact case.
                    string LeftLinkField = "\"" + TableLink.SourceField + "\"";
                    string RightLinkField = "\"" + TableLink.DestinationField + "\"";
                    // Same-connection links write nothing and change no tracking state; the
                    // comparison uses the raw connection strings, not the quoted names.
                    if (SourceTable.Connection != DestinationTable.Connection)
                    {
                        // Same dispatch as the MySQL method: four join types share one layout,
                        // Implicit writes a bare condition, and any other value is ignored.
                        switch (TableLink.Type)
                        {
                            // Equal links become INNER JOIN.
                            case "Equal":
                                // An accepted pair turns this link into an extra condition on the
                                // current ON clause rather than a new join.
                                if (CheckPreviousTables(LastSourceName, LastDestName, SourceTable.VoVName, DestinationTable.VoVName) == true)
                                {
                                    // Example with Operand AND: " AND "Sales"."Code" =
                                    // "Crm"."Code"".
                                    OracleMultiDBString = (OracleMultiDBString + " " + (TableLink.Operand + (" " + (SourceTable.VoVName + ("." + (LeftLinkField + (" = " + (DestinationTable.VoVName + ("." + RightLinkField)))))))));
                                    // Listed so a later link into the same alias is not joined
                                    // again.
                                    JoinedTables.Add(TableLink.DestinationTable);
                                    if (AdditionalDestinationVoVTableLinks.Count > 0)
                                    {
                                        // One condition is appended for each additional link, in
                                        // list order, each with its own operand.
                                        foreach (TableLink AdditionalDestinationVoVTableLink in AdditionalDestinationVoVTableLinks)
                                        {
                                            string AdditionalLeftLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.SourceTable) + ("_" + (AdditionalDestinationVoVTableLink.SourceField + "`"))));
                                            string AdditionalRightLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.DestinationTable) + ("_" + (AdditionalDestinationVoVTableLink.DestinationField + "`"))));
                                            OracleMultiDBString = OracleMultiDBString + " " + AdditionalDestinationVoVTableLink.Operand + " " + SourceTable.VoVName + "." + AdditionalLeftLinkField + " = " + DestinationTable.VoVName + "." + AdditionalRightLinkField;
                                        }
                                    }

                                    // Next link; the last pair is left as it was.
                                    continue;
                                }

                                // Recorded before the checks below, so it changes even when the
                                // join is suppressed as a duplicate.
                                LastSourceName = SourceTable.VoVName;
                                LastDestName = DestinationTable.VoVName;
                                // Only the first join of the whole call writes its source name at
                                // the start of the text.
                                if (IsFirstLink == true)
                                {
                                    IsFirstLink = false;
                                    // Example: "Sales" INNER JOIN "Crm" ON "Sales"."Id" =
                                    // "Crm"."CustId", with no leading space.
                                    OracleMultiDBString = OracleMultiDBString + SourceTable.VoVName + " INNER JOIN " + DestinationTable.VoVName + " ON " + SourceTable.VoVName + "." + LeftLinkField + " = " + DestinationTable.VoVName + "." + RightLinkField;
                                    JoinedTables.Add(TableLink.DestinationTable);
                                    if (AdditionalDestinationVoVTableLinks.Count > 0)
                                    {
                                        foreach (TableLink AdditionalDestinationVoVTableLink in AdditionalDestinationVoVTableLinks)
                                        {
                                            string AdditionalLeftLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.SourceTable) + ("_" + (AdditionalDestinationVoVTableLink.SourceField + "`"))));
                                            string AdditionalRightLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.DestinationTable) + ("_" + (AdditionalDestinationVoVTableLink.DestinationField + "`"))));
                                            OracleMultiDBString = OracleMultiDBString + " " + AdditionalDestinationVoVTableLink.Operand + " " + SourceTable.VoVName + "." + AdditionalLeftLinkField + " = " + DestinationTable.VoVName + "." + AdditionalRightLinkField;
                                        }
                                    }
                                }
                                else if (!JoinedTables.Contains(TableLink.DestinationTable))
                                {
                                    // Appends " INNER JOIN " with the destination alone; the
                                    // source connection must already be in the text for the result
                                    // to read as one join chain.
                                    OracleMultiDBString = OracleMultiDBString + " INNER JOIN " + DestinationTable.VoVName + " ON " + SourceTable.VoVName + "." + LeftLinkField + " = " + DestinationTable.VoVName + "." + RightLinkField;
                                    // After this, any further link into the same alias writes
                                    // nothing unless it is accepted as a continuation.
                                    JoinedTables.Add(TableLink.DestinationTable);
                                    if (AdditionalDestinationVoVTableLinks.Count > 0)
                                    {
                                        foreach (TableLink AdditionalDestinationVoVTableLink in AdditionalDestinationVoVTableLinks)
                                        {
                                            string AdditionalLeftLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.SourceTable) + ("_" + (AdditionalDestinationVoVTableLink.SourceField + "`"))));
                                            string AdditionalRightLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.DestinationTable) + ("_" + (AdditionalDestinationVoVTableLink.DestinationField + "`"))));
                                            OracleMultiDBString = OracleMultiDBString + " " + AdditionalDestinationVoVTableLink.Operand + " " + SourceTable.VoVName + "." + AdditionalLeftLinkField + " = " + DestinationTable.VoVName + "." + AdditionalRightLinkField;
                                        }
                                    }
                                }

                                // Same effect as continue, since the link loop has nothing after
                                // the switch.
                                break;
                            // Left links use LEFT JOIN; the source connection stays on the left
                            // side.
                            case "Left":
                                // Continuation check as in every join case; the Left keyword plays
                                // no part when it succeeds.
                                if (CheckPreviousTables(LastSourceName, LastDestName, SourceTable.VoVName, DestinationTable.VoVName) == true)
                                {
                                    // Example with Operand AND: " AND "Sales"."Region" =
                                    // "Crm"."Region"".
                                    OracleMultiDBString = (OracleMultiDBString + " " + (TableLink.Operand + (" " + (SourceTable.VoVName + ("." + (LeftLinkField + (" = " + (DestinationTable.VoVName + ("." + RightLinkField)))))))));
                                    JoinedTables.Add(TableLink.DestinationTable);
                                    if (AdditionalDestinationVoVTableLinks.Count > 0)
                                    {
                                        foreach (TableLink AdditionalDestinationVoVTableLink in AdditionalDestinationVoVTableLinks)
                                        {
                                            string AdditionalLeftLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.SourceTable) + ("_" + (AdditionalDestinationVoVTableLink.SourceField + "`"))));
                                            string AdditionalRightLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.DestinationTable) + ("_" + (AdditionalDestinationVoVTableLink.DestinationField + "`"))));
                                            OracleMultiDBString = OracleMultiDBString + " " + AdditionalDestinationVoVTableLink.Operand + " " + SourceTable.VoVName + "." + AdditionalLeftLinkField + " = " + DestinationTable.VoVName + "." + AdditionalRightLinkField;
                                        }
                                    }

                                    // Skips to the next link without recording the pair.
                                    continue;
                                }

                                // Recorded pair for the next CheckPreviousTables test within this
                                // source table.
                                LastSourceName = SourceTable.VoVName;
                                LastDestName = DestinationTable.VoVName;
                                if (IsFirstLink == true)
                                {
                                    IsFirstLink = false;
                                    // Example: "Sales" LEFT JOIN "Crm" ON "Sales"."Id" =
                                    // "Crm"."CustId" as the opening text.
                                    OracleMultiDBString = OracleMultiDBString + SourceTable.VoVName + " LEFT JOIN " + DestinationTable.VoVName + " ON " + SourceTable.VoVName + "." + LeftLinkField + " = " + DestinationTable.VoVName + "." + RightLinkField;
                                    JoinedTables.Add(TableLink.DestinationTable);
                                    if (AdditionalDestinationVoVTableLinks.Count > 0)
                                    {
                                        foreach (TableLink AdditionalDestinationVoVTableLink in AdditionalDestinationVoVTableLinks)
                                        {
                                            string AdditionalLeftLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.SourceTable) + ("_" + (AdditionalDestinationVoVTableLink.SourceField + "`"))));
                                            string AdditionalRightLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.DestinationTable) + ("_" + (AdditionalDestinationVoVTableLink.DestinationField + "`"))));
                                            OracleMultiDBString = OracleMultiDBString + " " + AdditionalDestinationVoVTableLink.Operand + " " + SourceTable.VoVName + "." + AdditionalLeftLinkField + " = " + DestinationTable.VoVName + "." + AdditionalRightLinkField;
                                        }
                                    }
                                }
                                else if (!JoinedTables.Contains(TableLink.DestinationTable))
                                {
                                    // Appends " LEFT JOIN " with the destination and condition
                                    // when that alias is not yet joined.
                                    OracleMultiDBString = OracleMultiDBString + " LEFT JOIN " + DestinationTable.VoVName + " ON " + SourceTable.VoVName + "." + LeftLinkField + " = " + DestinationTable.VoVName + "." + RightLinkField;
                                    JoinedTables.Add(TableLink.DestinationTable);
                                    if (AdditionalDestinationVoVTableLinks.Count > 0)
                                    {
                                        foreach (TableLink AdditionalDestinationVoVTableLink in AdditionalDestinationVoVTableLinks)
                                        {
                                            string AdditionalLeftLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.SourceTable) + ("_" + (AdditionalDestinationVoVTableLink.SourceField + "`"))));
                                            string AdditionalRightLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.DestinationTable) + ("_" + (AdditionalDestinationVoVTableLink.DestinationField + "`"))));
                                            OracleMultiDBString = OracleMultiDBString + " " + AdditionalDestinationVoVTableLink.Operand + " " + SourceTable.VoVName + "." + AdditionalLeftLinkField + " = " + DestinationTable.VoVName + "." + AdditionalRightLinkField;
                                        }
                                    }
                                }

                                // Ends the Left case.
                                break;
                            // Right links use RIGHT JOIN, keeping rows of the destination
                            // connection.
                            case "Right":
                                // Continuation check as in the other join cases.
                                if (CheckPreviousTables(LastSourceName, LastDestName, SourceTable.VoVName, DestinationTable.VoVName) == true)
                                {
                                    // Example with Operand OR: " OR "Sales"."Alt" = "Crm"."Alt"".
                                    OracleMultiDBString = (OracleMultiDBString + " " + (TableLink.Operand + (" " + (SourceTable.VoVName + ("." + (LeftLinkField + (" = " + (DestinationTable.VoVName + ("." + RightLinkField)))))))));
                                    JoinedTables.Add(TableLink.DestinationTable);
                                    if (AdditionalDestinationVoVTableLinks.Count > 0)
                                    {
                                        foreach (TableLink AdditionalDestinationVoVTableLink in AdditionalDestinationVoVTableLinks)
                                        {
                                            string AdditionalLeftLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.SourceTable) + ("_" + (AdditionalDestinationVoVTableLink.SourceField + "`"))));
                                            string AdditionalRightLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.DestinationTable) + ("_" + (AdditionalDestinationVoVTableLink.DestinationField + "`"))));
                                            OracleMultiDBString = OracleMultiDBString + " " + AdditionalDestinationVoVTableLink.Operand + " " + SourceTable.VoVName + "." + AdditionalLeftLinkField + " = " + DestinationTable.VoVName + "." + AdditionalRightLinkField;
                                        }
                                    }

                                    // Continues with the next link; state is unchanged apart from
                                    // the joined list.
                                    continue;
                                }
                                // The pair is recorded before the first-link branch, as in every
                                // join case.
                                LastSourceName = SourceTable.VoVName;
                                LastDestName = DestinationTable.VoVName;

                                if (IsFirstLink == true)
                                {
                                    IsFirstLink = false;
                                    // Example: "Sales" RIGHT JOIN "Crm" ON "Sales"."Id" =
                                    // "Crm"."CustId".
                                    OracleMultiDBString = OracleMultiDBString + SourceTable.VoVName + " RIGHT JOIN " + DestinationTable.VoVName + " ON " + SourceTable.VoVName + "." + LeftLinkField + " = " + DestinationTable.VoVName + "." + RightLinkField;
                                    JoinedTables.Add(TableLink.DestinationTable);
                                    if (AdditionalDestinationVoVTableLinks.Count > 0)
                                    {
                                        foreach (TableLink AdditionalDestinationVoVTableLink in AdditionalDestinationVoVTableLinks)
                                        {
                                            string AdditionalLeftLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.SourceTable) + ("_" + (AdditionalDestinationVoVTableLink.SourceField + "`"))));
                                            string AdditionalRightLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.DestinationTable) + ("_" + (AdditionalDestinationVoVTableLink.DestinationField + "`"))));
                                            OracleMultiDBString = OracleMultiDBString + " " + AdditionalDestinationVoVTableLink.Operand + " " + SourceTable.VoVName + "." + AdditionalLeftLinkField + " = " + DestinationTable.VoVName + "." + AdditionalRightLinkField;
                                        }
                                    }
                                }
                                else if (!JoinedTables.Contains(TableLink.DestinationTable))
                                {
                                    // Appends " RIGHT JOIN " with the destination and condition
                                    // for a not-yet-joined alias.
                                    OracleMultiDBString = OracleMultiDBString + " RIGHT JOIN " + DestinationTable.VoVName + " ON " + SourceTable.VoVName + "." + LeftLinkField + " = " + DestinationTable.VoVName + "." + RightLinkField;
                                    JoinedTables.Add(TableLink.DestinationTable);
                                    if (AdditionalDestinationVoVTableLinks.Count > 0)
                                    {
                                        foreach (TableLink AdditionalDestinationVoVTableLink in AdditionalDestinationVoVTableLinks)
                                        {
                                            string AdditionalLeftLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.SourceTable) + ("_" + (AdditionalDestinationVoVTableLink.SourceField + "`"))));
                                            string AdditionalRightLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.DestinationTable) + ("_" + (AdditionalDestinationVoVTableLink.DestinationField + "`"))));
                                            OracleMultiDBString = OracleMultiDBString + " " + AdditionalDestinationVoVTableLink.Operand + " " + SourceTable.VoVName + "." + AdditionalLeftLinkField + " = " + DestinationTable.VoVName + "." + AdditionalRightLinkField;
                                        }
                                    }
                                }

                                // Ends the Right case.
                                break;
                            // Full links use FULL JOIN with the shared layout and tracking rules.
                            case "Full":
                                // An accepted Full link adds only a condition, never a FULL JOIN
                                // keyword.
                                if (CheckPreviousTables(LastSourceName, LastDestName, SourceTable.VoVName, DestinationTable.VoVName) == true)
                                {
                                    // Example with Operand AND: " AND "Sales"."Key" =
                                    // "Crm"."Key"".
                                    OracleMultiDBString = (OracleMultiDBString + " " + (TableLink.Operand + (" " + (SourceTable.VoVName + ("." + (LeftLinkField + (" = " + (DestinationTable.VoVName + ("." + RightLinkField)))))))));
                                    JoinedTables.Add(TableLink.DestinationTable);
                                    if (AdditionalDestinationVoVTableLinks.Count > 0)
                                    {
                                        foreach (TableLink AdditionalDestinationVoVTableLink in AdditionalDestinationVoVTableLinks)
                                        {
                                            string AdditionalLeftLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.SourceTable) + ("_" + (AdditionalDestinationVoVTableLink.SourceField + "`"))));
                                            string AdditionalRightLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.DestinationTable) + ("_" + (AdditionalDestinationVoVTableLink.DestinationField + "`"))));
                                            OracleMultiDBString = OracleMultiDBString + " " + AdditionalDestinationVoVTableLink.Operand + " " + SourceTable.VoVName + "." + AdditionalLeftLinkField + " = " + DestinationTable.VoVName + "." + AdditionalRightLinkField;
                                        }
                                    }

                                    // Next link; the first-link flag and last pair stay as they
                                    // were.
                                    continue;
                                }

                                // Recorded before the first-link and duplicate checks.
                                LastSourceName = SourceTable.VoVName;
                                LastDestName = DestinationTable.VoVName;
                                if (IsFirstLink == true)
                                {
                                    IsFirstLink = false;
                                    // Example: "Sales" FULL JOIN "Crm" ON "Sales"."Id" =
                                    // "Crm"."CustId".
                                    OracleMultiDBString = OracleMultiDBString + SourceTable.VoVName + " FULL JOIN " + DestinationTable.VoVName + " ON " + SourceTable.VoVName + "." + LeftLinkField + " = " + DestinationTable.VoVName + "." + RightLinkField;
                                    JoinedTables.Add(TableLink.DestinationTable);
                                    if (AdditionalDestinationVoVTableLinks.Count > 0)
                                    {
                                        foreach (TableLink AdditionalDestinationVoVTableLink in AdditionalDestinationVoVTableLinks)
                                        {
                                            string AdditionalLeftLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.SourceTable) + ("_" + (AdditionalDestinationVoVTableLink.SourceField + "`"))));
                                            string AdditionalRightLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.DestinationTable) + ("_" + (AdditionalDestinationVoVTableLink.DestinationField + "`"))));
                                            OracleMultiDBString = OracleMultiDBString + " " + AdditionalDestinationVoVTableLink.Operand + " " + SourceTable.VoVName + "." + AdditionalLeftLinkField + " = " + DestinationTable.VoVName + "." + AdditionalRightLinkField;
                                        }
                                    }
                                }
                                else if (!JoinedTables.Contains(TableLink.DestinationTable))
                                {
                                    // Appends " FULL JOIN " with the destination and condition
                                    // unless the alias was already joined.
                                    OracleMultiDBString = OracleMultiDBString + " FULL JOIN " + DestinationTable.VoVName + " ON " + SourceTable.VoVName + "." + LeftLinkField + " = " + DestinationTable.VoVName + "." + RightLinkField;
                                    JoinedTables.Add(TableLink.DestinationTable);
                                    if (AdditionalDestinationVoVTableLinks.Count > 0)
                                    {
                                        foreach (TableLink AdditionalDestinationVoVTableLink in AdditionalDestinationVoVTableLinks)
                                        {
                                            string AdditionalLeftLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.SourceTable) + ("_" + (AdditionalDestinationVoVTableLink.SourceField + "`"))));
                                            string AdditionalRightLinkField = ("`" + (SetVoVName(CurrentReport, AdditionalDestinationVoVTableLink.DestinationTable) + ("_" + (AdditionalDestinationVoVTableLink.DestinationField + "`"))));
                                            OracleMultiDBString = OracleMultiDBString + " " + AdditionalDestinationVoVTableLink.Operand + " " + SourceTable.VoVName + "." + AdditionalLeftLinkField + " = " + DestinationTable.VoVName + "." + AdditionalRightLinkField;
                                        }
                                    }
                                }

                                // Ends the Full case.
                                break;
                            // Implicit links bypass all join tracking and do not write their
                            // additional links.
                            case "Implicit":
                                // Example: "Sales"."Id" = "Crm"."CustId" AND, with the trailing
                                // space, appended with nothing before it.
                                OracleMultiDBString = OracleMultiDBString + SourceTable.VoVName + "." + LeftLinkField + " = " + DestinationTable.VoVName + "." + RightLinkField + " AND ";
                                break;
                        }
                    }
                }
            }

            // Removes the single trailing " AND " left by an Implicit link that was written last;
            // separators between earlier conditions stay.
            if (OracleMultiDBString.EndsWith(" AND "))
            {
                // Five characters are cut, which is the length of " AND "; for example, "a = b AND
                // " becomes "a = b".
                OracleMultiDBString = OracleMultiDBString.Substring(0, (OracleMultiDBString.Length - 5));
            }

            // Returns the built text, possibly empty, without any leading FROM or WHERE keyword.
            return OracleMultiDBString;
        }
    }
}
