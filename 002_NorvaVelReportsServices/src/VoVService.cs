/*
 * Combines the tables of a DataSet that share the same leading group-key columns into one
 * DataTable sorted by those keys. ProcessVoVDS reads the key column count from the ViewInfo and
 * pools the key values of every row of every table. It drops duplicate keys and adds a bare row to
 * table 0 for each key that table 0 lacks. It then folds tables 1, 2 and onward into table 0 in
 * turn, using the MergeDataTables method for that key count, and returns a sorted copy. Table 0
 * and the later tables of the passed DataSet are changed along the way, and any exception or a
 * level outside 1 to 6 yields an empty DataTable.
 */
using System;
using System.Collections;
using System.Data;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models.Views;

namespace NorvaVel.Reports.Services
{
    /// <summary>
    /// Declares no fields. All working state lives in the DataSet passed to ProcessVoVDS and in
    /// locals, so an instance carries nothing from one call to the next.
    /// </summary>
    public class VoVService : IVoVService
    {
        /// <summary>
        /// Folds dtb2 into dtb1 on one key column per table, with the keys compared as text, and
        /// returns dtb1 itself rather than a copy. Both arguments are changed in place: dtb1 gains
        /// the columns and unmatched rows of dtb2, and each matched row is removed from dtb2.
        /// Example: dtb1 (Region, Sales) holds {N,10} and dtb2 (Region, Cost) holds {N,4} and
        /// {S,7}. The result rows are {N,10,4} and {S,DBNull,7}, and dtb2 is left holding only
        /// {S,7}.
        /// </summary>
        private DataTable MergeDataTablesOneGroupLevel(DataTable dtb1, DataTable dtb2, string dtb1MatchField, string dtb2MatchField)
        {
            // Merge data from table 2 into table 1
            // Table 2 is merged at the end of table 1 unless its key matches an existing key
            // In which case only values in missing columns in table 1, for that key, are updated
            // Table 1 does not have to match table 2 in structure

            DataTable dtblMerged = dtb1;

            // Collects the names of dtb2 columns that dtb1 already had before this call. Matched
            // rows only receive values for columns outside this list, which keeps dtb1's own data
            // and key columns intact.
            System.Collections.Generic.List<string> dupCols = new System.Collections.Generic.List<string>();

            // Runs before any row work so that every dtb2 column name exists in dtb1 by the time
            // rows are copied by name further down. Existing dtb1 rows read DBNull in each added
            // column until a match fills it.
            foreach (DataColumn colOfDtb2 in dtb2.Columns)
            {
                // Only DuplicateNameException is handled here. Any other exception from Add leaves
                // this method, and ProcessVoVDS turns it into an empty result table.
                try
                {
                    // Add a new column in table 1 of adding causes an error, it must already exist, so add it to the list of dupes
                    dtblMerged.Columns.Add(colOfDtb2.ColumnName, colOfDtb2.DataType);
                }
                catch (DuplicateNameException Ex)
                {
                    // A column with the same name in both tables, such as a shared key column,
                    // lands here. It keeps dtb1's type and is never overwritten on a matched row.
                    dupCols.Add(colOfDtb2.ColumnName);
                }

            }

            // This is an alias, not a copy, so removing rows from dtblNew removes them from dtb2.
            // In ProcessVoVDS, dtb2 is one of the later tables of the caller's DataSet.
            DataTable dtblNew = dtb2;

            // Walks dtb2 from its last row to its first. Removing the current row then only shifts
            // rows that have already been visited, whereas a forward index would skip the row
            // after each removal. With zero rows the body never runs.
            for (int row2 = dtblNew.Rows.Count - 1; row2 >= 0; row2 += -1)
            {
                // Check if key from table 2 exists in table 1
                // If it exists, do not add it (as a new row) but update the columns of requisite
                DataRow drwOfDtb2 = dtblNew.Rows[row2];
                // Read once per dtb2 row and kept in a local, so it is not read again from the row
                // while dtb1 is being scanned.
                object groupKey2 = drwOfDtb2[dtb2MatchField];
                // Scans every dtb1 row for each dtb2 row, so the work grows with the product of
                // the two row counts. Only values of existing dtb1 rows change inside this loop,
                // never the set of dtb1 rows.
                foreach (DataRow dtwRow in dtblMerged.Rows)
                {
                    // get corresponding key 
                    object groupKey1 = dtwRow[dtb1MatchField];
                    string str1;
                    string str2;
                    // ToString turns DBNull into "" and typed values into their text. An int 5 in
                    // one table and the string "5" in the other therefore count as the same key.
                    str1 = groupKey1.ToString();
                    str2 = groupKey2.ToString();
                    // String == is ordinal and case-sensitive, so "north" and "North" are
                    // different keys.
                    if (str1 == str2)
                    {
                        // update matched row
                        foreach (DataColumn colOfDtb2 in dtblNew.Columns)
                        {
                            // In the worked example only Cost passes this test, so the N row keeps
                            // Sales 10 and its Region, and gains Cost 4.
                            if (dupCols.Contains(colOfDtb2.ColumnName) == false)
                            {
                                // dont update if column exists in both tables
                                dtwRow[colOfDtb2.ColumnName] = drwOfDtb2[colOfDtb2.ColumnName];
                            }
                        }
                        // do not add this key as a new row to table no.1
                        dtblNew.Rows.Remove(drwOfDtb2);
                    }
                }
            }

            // final merge of rows not updated
            foreach (DataRow rowOfDtb2 in dtblNew.Rows)
            {
                // NewRow returns a row with dtblMerged's full column set. Columns that only dtb1
                // had start at their default, which is DBNull unless a DefaultValue is set, as
                // Sales does for the appended S row.
                DataRow newRow = dtblMerged.NewRow();
                // Every dtb2 column is copied here, including those in dupCols. The lookup by name
                // cannot miss, because the column step above made each dtb2 name exist in
                // dtblMerged.
                foreach (DataColumn colOfDtb2 in dtblNew.Columns)
                {
                    // When the two columns share a name but differ in type, DataRow converts the
                    // value on assignment. A value that cannot be converted throws out of this
                    // method.
                    newRow[colOfDtb2.ColumnName] = rowOfDtb2[colOfDtb2.ColumnName];
                }

                // Unmatched rows are appended after all of dtb1's rows, in dtb2's remaining order.
                // ProcessVoVDS sorts the merged table afterwards, so this order does not reach its
                // result.
                dtblMerged.Rows.Add(newRow);
            }


            // The same instance that came in as dtb1, now carrying both tables' data.
            return dtblMerged;
        }


        /// <summary>
        /// Follows MergeDataTablesOneGroupLevel step by step, but with a two-part key.
        /// dtb1MatchField and dtb2MatchField name the key columns in dtb1, and dtb3MatchField and
        /// dtb4MatchField name those in dtb2, in the same order. It is static while its siblings
        /// are not, which changes nothing because none of them reads instance state.
        /// </summary>
        private static DataTable MergeDataTablesTwoGroupLevel(DataTable dtb1, DataTable dtb2, string dtb1MatchField, string dtb2MatchField, string dtb3MatchField, string dtb4MatchField)
        {
            // Alias of dtb1, so dtb1 is changed in place and returned.
            DataTable dtblMerged = dtb1;

            // Names dtb2 shares with dtb1. Matched rows only receive values for the other, newly
            // added columns.
            System.Collections.Generic.List<string> dupCols = new System.Collections.Generic.List<string>();

            foreach (DataColumn colOfDtb2 in dtb2.Columns)
            {
                try
                {
                    // A DuplicateNameException means the name is already taken in dtb1. The
                    // existing column keeps its type and is not added a second time.
                    dtblMerged.Columns.Add(colOfDtb2.ColumnName, colOfDtb2.DataType);
                }
                catch (DuplicateNameException Ex)
                {
                    dupCols.Add(colOfDtb2.ColumnName);
                }
            }


            // Alias of dtb2. Matched rows removed below disappear from the caller's table.
            DataTable dtblNew = dtb2;

            // Backward loop, so removing the current row never shifts a row that has not been
            // visited yet.
            for (int row2 = dtblNew.Rows.Count - 1; row2 >= 0; row2 += -1)
            {
                DataRow drwOfDtb2 = dtblNew.Rows[row2];
                object groupKey2 = default(object);
                object groupKey2s = default(object);
                // The third and fourth match-field names address the dtb2 row, while the first two
                // are used only on dtb1 rows below.
                groupKey2 = drwOfDtb2[dtb3MatchField];
                groupKey2s = drwOfDtb2[dtb4MatchField];
                foreach (DataRow dtwRow in dtblMerged.Rows)
                {
                    object groupKey1 = default(object);
                    object groupKey1s = default(object);
                    // Parts are compared pairwise and in order, so a key (A,1) never matches
                    // (1,A).
                    groupKey1 = dtwRow[dtb1MatchField];
                    groupKey1s = dtwRow[dtb2MatchField];
                    // Each key part is compared as text on its own. DBNull parts give "".
                    if (groupKey1.ToString() == groupKey2.ToString() && groupKey1s.ToString() == groupKey2s.ToString())
                    {
                        // Example: dtb2 row (A,1,Cost=4) against dtb1 row (A,1,Sales=10) sets Cost
                        // to 4 on the dtb1 row and leaves the key columns and Sales alone,
                        // provided the key names are shared.
                        foreach (DataColumn colOfDtb2 in dtblNew.Columns)
                        {
                            if (dupCols.Contains(colOfDtb2.ColumnName) == false)
                            {
                                dtwRow[colOfDtb2.ColumnName] = drwOfDtb2[colOfDtb2.ColumnName];
                            }
                        }

                        // Taking the matched row out of dtb2 keeps it from being appended again in
                        // the final loop. The outer index stays valid because the loop runs
                        // backward.
                        dtblNew.Rows.Remove(drwOfDtb2);
                    }
                }
            }


            // Only dtb2 rows that found no two-part match remain at this point.
            foreach (DataRow rowOfDtb2 in dtblNew.Rows)
            {
                // Starts with dtb1's defaults in every column, DBNull unless a DefaultValue is
                // set.
                DataRow newRow = dtblMerged.NewRow();
                foreach (DataColumn colOfDtb2 in dtblNew.Columns)
                {
                    // Copies every dtb2 column by name, the key columns included, so the new row
                    // carries its own key.
                    newRow[colOfDtb2.ColumnName] = rowOfDtb2[colOfDtb2.ColumnName];
                }

                dtblMerged.Rows.Add(newRow);
            }


            // Returns dtb1 itself, carrying the added columns, filled values and appended rows.
            return dtblMerged;
        }
        /// <summary>
        /// Three-part key version of the merge. dtb1MatchField through dtb3MatchField name the key
        /// columns in dtb1, and dtb4MatchField through dtb6MatchField name those in dtb2, in the
        /// same order. Columns, matching, removal and appending work as in
        /// MergeDataTablesOneGroupLevel, and both tables are changed in place.
        /// </summary>
        private DataTable MergeDataTablesThreeGroupLevel(DataTable dtb1, DataTable dtb2, string dtb1MatchField, string dtb2MatchField, string dtb3MatchField, string dtb4MatchField, string dtb5MatchField, string dtb6MatchField)
        {
            // Alias, so the returned table is dtb1.
            DataTable dtblMerged = dtb1;


            System.Collections.Generic.List<string> dupCols = new System.Collections.Generic.List<string>();

            foreach (DataColumn colOfDtb2 in dtb2.Columns)
            {
                try
                {
                    // Adds each dtb2 column that dtb1 lacks. A DuplicateNameException marks a
                    // shared name for dupCols instead.
                    dtblMerged.Columns.Add(colOfDtb2.ColumnName, colOfDtb2.DataType);
                }
                catch (DuplicateNameException Ex)
                {
                    dupCols.Add(colOfDtb2.ColumnName);
                }

            }

            // Alias of dtb2, whose matched rows are removed below.
            DataTable dtblNew = dtb2;
            // Backward walk so that removals only shift rows already handled.
            for (int row2 = dtblNew.Rows.Count - 1; row2 >= 0; row2 += -1)
            {
                DataRow drwOfDtb2 = dtblNew.Rows[row2];
                object groupKey2 = default(object);
                object groupKey2s = default(object);
                object groupKey2t = default(object);

                // dtb4MatchField to dtb6MatchField pick the key parts from the dtb2 row.
                groupKey2 = drwOfDtb2[dtb4MatchField];
                groupKey2s = drwOfDtb2[dtb5MatchField];
                groupKey2t = drwOfDtb2[dtb6MatchField];

                foreach (DataRow dtwRow in dtblMerged.Rows)
                {
                    object groupKey1 = default(object);
                    object groupKey1s = default(object);
                    object groupKey1t = default(object);

                    // dtb1MatchField to dtb3MatchField pick the key parts from each dtb1 row.
                    groupKey1 = dtwRow[dtb1MatchField];
                    groupKey1s = dtwRow[dtb2MatchField];
                    groupKey1t = dtwRow[dtb3MatchField];
                    // Each key part is compared as text on its own. DBNull becomes "".
                    if (groupKey1.ToString() == groupKey2.ToString() && groupKey1s.ToString() == groupKey2s.ToString() && groupKey1t.ToString() == groupKey2t.ToString())
                    {
                        // Copies only the columns that this call added to dtb1, so dtb1's existing
                        // values, keys included, are kept.
                        foreach (DataColumn colOfDtb2 in dtblNew.Columns)
                        {
                            if (dupCols.Contains(colOfDtb2.ColumnName) == false)
                            {
                                dtwRow[colOfDtb2.ColumnName] = drwOfDtb2[colOfDtb2.ColumnName];
                            }
                        }

                        // Keeps this row out of the append step.
                        dtblNew.Rows.Remove(drwOfDtb2);
                    }
                }
            }


            // The remaining dtb2 rows had no three-part match and are appended in full.
            foreach (DataRow rowOfDtb2 in dtblNew.Rows)
            {
                DataRow newRow = dtblMerged.NewRow();
                foreach (DataColumn colOfDtb2 in dtblNew.Columns)
                {
                    // Name lookup always finds the column, since every dtb2 name was added to or
                    // already existed in dtb1.
                    newRow[colOfDtb2.ColumnName] = rowOfDtb2[colOfDtb2.ColumnName];
                }

                dtblMerged.Rows.Add(newRow);
            }

            // Returns dtb1 itself.
            return dtblMerged;
        }
        /// <summary>
        /// Four-part key version of the merge. dtb1MatchField through dtb4MatchField name dtb1's
        /// key columns, and dtb5MatchField through dtb8MatchField name dtb2's key columns, in the
        /// same order. The column, matching, removal and append steps are those of
        /// MergeDataTablesOneGroupLevel, and both tables change in place.
        /// </summary>
        private DataTable MergeDataTablesFourGroupLevel(DataTable dtb1, DataTable dtb2, string dtb1MatchField, string dtb2MatchField, string dtb3MatchField, string dtb4MatchField, string dtb5MatchField, string dtb6MatchField, string dtb7MatchField, string dtb8MatchField)
        {
            // Alias of dtb1, which is also the return value.
            DataTable dtblMerged = dtb1;

            System.Collections.Generic.List<string> dupCols = new System.Collections.Generic.List<string>();

            foreach (DataColumn colOfDtb2 in dtb2.Columns)
            {
                try
                {
                    // Adds dtb2's new columns to dtb1. Shared names throw DuplicateNameException
                    // and are recorded in dupCols.
                    dtblMerged.Columns.Add(colOfDtb2.ColumnName, colOfDtb2.DataType);
                }
                catch (DuplicateNameException Ex)
                {
                    dupCols.Add(colOfDtb2.ColumnName);
                }

            }

            // Alias of dtb2, so removals below change the caller's table.
            DataTable dtblNew = dtb2;

            // Backward walk, so removing the current row leaves the unvisited lower indexes
            // unchanged.
            for (int row2 = dtblNew.Rows.Count - 1; row2 >= 0; row2 += -1)
            {
                DataRow drwOfDtb2 = dtblNew.Rows[row2];
                object groupKey2 = default(object);
                object groupKey2s = default(object);
                object groupKey2t = default(object);
                object groupKey2fth = default(object);

                // Reads the four key parts of the dtb2 row once, before dtb1 is scanned.
                groupKey2 = drwOfDtb2[dtb5MatchField];
                groupKey2s = drwOfDtb2[dtb6MatchField];
                groupKey2t = drwOfDtb2[dtb7MatchField];
                groupKey2fth = drwOfDtb2[dtb8MatchField];

                foreach (DataRow dtwRow in dtblMerged.Rows)
                {
                    object groupKey1 = default(object);
                    object groupKey1s = default(object);
                    object groupKey1t = default(object);
                    object groupKey1fth = default(object);

                    // The dtb1 side of the key comes from the first four match-field names.
                    groupKey1 = dtwRow[dtb1MatchField];
                    groupKey1s = dtwRow[dtb2MatchField];
                    groupKey1t = dtwRow[dtb3MatchField];
                    groupKey1fth = dtwRow[dtb4MatchField];
                    // Keys match when each part's text is equal, and DBNull reads as "".
                    if (groupKey1.ToString() == groupKey2.ToString() && groupKey1s.ToString() == groupKey2s.ToString() && groupKey1t.ToString() == groupKey2t.ToString() && groupKey1fth.ToString() == groupKey2fth.ToString())
                    {
                        // Only columns not in dupCols are written, so dtb1's own columns keep
                        // their values.
                        foreach (DataColumn colOfDtb2 in dtblNew.Columns)
                        {
                            if (dupCols.Contains(colOfDtb2.ColumnName) == false)
                            {
                                dtwRow[colOfDtb2.ColumnName] = drwOfDtb2[colOfDtb2.ColumnName];
                            }
                        }

                        // The matched row leaves dtb2 and is not appended.
                        dtblNew.Rows.Remove(drwOfDtb2);
                    }
                }
            }


            // Appends each dtb2 row whose four-part key found no match.
            foreach (DataRow rowOfDtb2 in dtblNew.Rows)
            {
                DataRow newRow = dtblMerged.NewRow();
                foreach (DataColumn colOfDtb2 in dtblNew.Columns)
                {
                    // Copies every dtb2 column by name, including the key parts.
                    newRow[colOfDtb2.ColumnName] = rowOfDtb2[colOfDtb2.ColumnName];
                }

                dtblMerged.Rows.Add(newRow);
            }


            // Returns dtb1 itself.
            return dtblMerged;
        }
        /// <summary>
        /// Five-part key version of the merge. dtb1MatchField through dtb5MatchField are dtb1's key
        /// columns, and dtb6MatchField through dtb10MatchField are dtb2's, paired in order.
        /// Otherwise it works as MergeDataTablesOneGroupLevel: dtb2's new columns are added to
        /// dtb1, matched dtb1 rows get those columns filled, matched rows leave dtb2, and the rest
        /// are appended.
        /// </summary>
        private DataTable MergeDataTablesFiveGroupLevel(DataTable dtb1, DataTable dtb2, string dtb1MatchField, string dtb2MatchField, string dtb3MatchField, string dtb4MatchField, string dtb5MatchField, string dtb6MatchField, string dtb7MatchField, string dtb8MatchField, string dtb9MatchField, string dtb10MatchField)
        {
            // Alias of dtb1, changed in place and returned.
            DataTable dtblMerged = dtb1;

            System.Collections.Generic.List<string> dupCols = new System.Collections.Generic.List<string>();

            foreach (DataColumn colOfDtb2 in dtb2.Columns)
            {
                try
                {
                    // Adds each dtb2 column that dtb1 lacks. A shared name throws
                    // DuplicateNameException and goes to dupCols.
                    dtblMerged.Columns.Add(colOfDtb2.ColumnName, colOfDtb2.DataType);
                }
                catch (DuplicateNameException Ex)
                {
                    dupCols.Add(colOfDtb2.ColumnName);
                }

            }

            // Alias of dtb2.
            DataTable dtblNew = dtb2;

            // Backward walk, so each removal only shifts rows already handled.
            for (int row2 = dtblNew.Rows.Count - 1; row2 >= 0; row2 += -1)
            {
                DataRow drwOfDtb2 = dtblNew.Rows[row2];
                object groupKey2 = default(object);
                object groupKey2s = default(object);
                object groupKey2t = default(object);
                object groupKey2fth = default(object);
                object groupKey2ffth = default(object);

                // dtb6MatchField to dtb10MatchField select the five key parts of the dtb2 row.
                groupKey2 = drwOfDtb2[dtb6MatchField];
                groupKey2s = drwOfDtb2[dtb7MatchField];
                groupKey2t = drwOfDtb2[dtb8MatchField];
                groupKey2fth = drwOfDtb2[dtb9MatchField];
                groupKey2ffth = drwOfDtb2[dtb10MatchField];
                foreach (DataRow dtwRow in dtblMerged.Rows)
                {
                    object groupKey1 = default(object);
                    object groupKey1s = default(object);
                    object groupKey1t = default(object);
                    object groupKey1fth = default(object);
                    object groupKey1ffth = default(object);

                    // dtb1MatchField to dtb5MatchField select the five key parts of the dtb1 row.
                    groupKey1 = dtwRow[dtb1MatchField];
                    groupKey1s = dtwRow[dtb2MatchField];
                    groupKey1t = dtwRow[dtb3MatchField];
                    groupKey1fth = dtwRow[dtb4MatchField];
                    groupKey1ffth = dtwRow[dtb5MatchField];
                    // The five parts are compared as text one by one. DBNull gives "".
                    if (groupKey1.ToString() == groupKey2.ToString() && groupKey1s.ToString() == groupKey2s.ToString() && groupKey1t.ToString() == groupKey2t.ToString() && groupKey1fth.ToString() == groupKey2fth.ToString() && groupKey1ffth.ToString() == groupKey2ffth.ToString())
                    {
                        // Writes only columns added by this call, leaving dtb1's existing values
                        // as they are.
                        foreach (DataColumn colOfDtb2 in dtblNew.Columns)
                        {
                            if (dupCols.Contains(colOfDtb2.ColumnName) == false)
                            {
                                dtwRow[colOfDtb2.ColumnName] = drwOfDtb2[colOfDtb2.ColumnName];
                            }
                        }

                        // Removes the matched row from dtb2 so the append loop skips it.
                        dtblNew.Rows.Remove(drwOfDtb2);
                    }
                }
            }


            // Appends the dtb2 rows whose five-part key matched no dtb1 row.
            foreach (DataRow rowOfDtb2 in dtblNew.Rows)
            {
                DataRow newRow = dtblMerged.NewRow();
                foreach (DataColumn colOfDtb2 in dtblNew.Columns)
                {
                    newRow[colOfDtb2.ColumnName] = rowOfDtb2[colOfDtb2.ColumnName];
                }

                dtblMerged.Rows.Add(newRow);
            }


            // Returns dtb1 itself.
            return dtblMerged;
        }
        /// <summary>
        /// Six-part key version of the merge. dtb1MatchField through dtb6MatchField are dtb1's key
        /// columns, and dtb7MatchField through dtb12MatchField are dtb2's, paired in order.
        /// Columns, matching, removal and appending follow MergeDataTablesOneGroupLevel, with both
        /// tables changed in place.
        /// </summary>
        private DataTable MergeDataTablesSixGroupLevel(DataTable dtb1, DataTable dtb2, string dtb1MatchField, string dtb2MatchField, string dtb3MatchField, string dtb4MatchField, string dtb5MatchField, string dtb6MatchField, string dtb7MatchField, string dtb8MatchField, string dtb9MatchField, string dtb10MatchField, string dtb11MatchField, string dtb12MatchField)
        {

            // Alias of dtb1, which is returned.
            DataTable dtblMerged = dtb1;

            System.Collections.Generic.List<string> dupCols = new System.Collections.Generic.List<string>();

            foreach (DataColumn colOfDtb2 in dtb2.Columns)
            {
                try
                {
                    // Adds dtb2's new columns to dtb1. Shared names land in dupCols through the
                    // DuplicateNameException.
                    dtblMerged.Columns.Add(colOfDtb2.ColumnName, colOfDtb2.DataType);
                }
                catch (DuplicateNameException Ex)
                {
                    dupCols.Add(colOfDtb2.ColumnName);
                }

            }

            // Alias of dtb2.
            DataTable dtblNew = dtb2;

            // Backward walk, so removals only shift rows already handled.
            for (int row2 = dtblNew.Rows.Count - 1; row2 >= 0; row2 += -1)
            {
                DataRow drwOfDtb2 = dtblNew.Rows[row2];
                object groupKey2 = default(object);
                object groupKey2s = default(object);
                object groupKey2t = default(object);
                object groupKey2fth = default(object);
                object groupKey2ffth = default(object);
                object groupKey2sxth = default(object);

                // dtb7MatchField to dtb12MatchField select the six key parts of the dtb2 row.
                groupKey2 = drwOfDtb2[dtb7MatchField];
                groupKey2s = drwOfDtb2[dtb8MatchField];
                groupKey2t = drwOfDtb2[dtb9MatchField];
                groupKey2fth = drwOfDtb2[dtb10MatchField];
                groupKey2ffth = drwOfDtb2[dtb11MatchField];
                groupKey2sxth = drwOfDtb2[dtb12MatchField];
                foreach (DataRow dtwRow in dtblMerged.Rows)
                {
                    object groupKey1 = default(object);
                    object groupKey1s = default(object);
                    object groupKey1t = default(object);
                    object groupKey1fth = default(object);
                    object groupKey1ffth = default(object);
                    object groupKey1sxth = default(object);

                    // dtb1MatchField to dtb6MatchField select the six key parts of the dtb1 row.
                    groupKey1 = dtwRow[dtb1MatchField];
                    groupKey1s = dtwRow[dtb2MatchField];
                    groupKey1t = dtwRow[dtb3MatchField];
                    groupKey1fth = dtwRow[dtb4MatchField];
                    groupKey1ffth = dtwRow[dtb5MatchField];
                    groupKey1sxth = dtwRow[dtb6MatchField];
                    // Equality of each of the six parts as text. DBNull reads as "".
                    if (groupKey1.ToString() == groupKey2.ToString() && groupKey1s.ToString() == groupKey2s.ToString() && groupKey1t.ToString() == groupKey2t.ToString() && groupKey1fth.ToString() == groupKey2fth.ToString() && groupKey1ffth.ToString() == groupKey2ffth.ToString() && groupKey1sxth.ToString() == groupKey2sxth.ToString())
                    {
                        // Only columns added by this call are written on the matched row.
                        foreach (DataColumn colOfDtb2 in dtblNew.Columns)
                        {
                            if (dupCols.Contains(colOfDtb2.ColumnName) == false)
                            {
                                dtwRow[colOfDtb2.ColumnName] = drwOfDtb2[colOfDtb2.ColumnName];
                            }
                        }

                        // Removes the matched row from dtb2 so it is not appended.
                        dtblNew.Rows.Remove(drwOfDtb2);
                    }
                }
            }


            // Appends the dtb2 rows with no six-part match, copying every column by name.
            foreach (DataRow rowOfDtb2 in dtblNew.Rows)
            {
                DataRow newRow = dtblMerged.NewRow();
                foreach (DataColumn colOfDtb2 in dtblNew.Columns)
                {
                    newRow[colOfDtb2.ColumnName] = rowOfDtb2[colOfDtb2.ColumnName];
                }

                dtblMerged.Rows.Add(newRow);
            }


            // Returns dtb1 itself.
            return dtblMerged;
        }
        /// <summary>
        /// Merges every table of dsVoV on its first VoVGroupLevel columns and returns a sorted
        /// DataTable. Each table must have at least that many columns with the key parts in the
        /// same positions, and table 0 supplies the key column types. A null argument, a DataSet
        /// with no tables or any other exception is caught and gives an empty DataTable. dsVoV's
        /// tables keep the changes made before the result is built.
        /// </summary>
        public DataTable ProcessVoVDS(DataSet dsVoV, ViewInfo viewInfo)
        {
            // Every path assigns a table before the return, whether through a case, default or the
            // catch, so the method never returns null.
            DataTable result = null;
            try
            {
                // Starts as table 0, so with a single table no merge runs and table 0 itself is
                // sorted.
                DataTable dtblMerged = dsVoV.Tables[0];
                // Number of leading key columns. It selects both the case below and the merge
                // method that case calls.
                int vOVLevel = viewInfo.VoVGroupLevel;
                
                switch (vOVLevel)
                {
                    // Single key column. Column 0 of every table is pooled as text, sorted and
                    // deduplicated. Table 0 gets a row for each key it lacks, and the other tables
                    // are then merged in on that key.
                    case 1:
                        // Holds the key text of every row of every table, duplicates included,
                        // until the dedupe loop below.
                        ArrayList arrList = new ArrayList();
                        // Includes table 0, so its own keys enter the pool. The scan of table 0
                        // below finds them again, so they are not added twice.
                        for (int tCount = 0; tCount <= dsVoV.Tables.Count - 1; tCount++)
                        {
                            var dtb = new DataTable();
                            foreach (DataRow drw in dsVoV.Tables[tCount].Rows)
                            {
                                // Taken as text, as the other levels compare keys; a DBNull
                                // reads as "".
                                arrList.Add(drw[0].ToString());
                            }
                        }
                        // ArrayList.Sort orders the strings with the default comparer, so numeric
                        // keys sort as text, for example "10" before "9". The dedupe only needs
                        // equal strings to end up next to each other.
                        arrList.Sort();
                        // Walks backward and drops an entry equal to its left neighbour, so
                        // removals never shift unvisited items. Example: ["b","a","b"] sorts to
                        // ["a","b","b"]; index 2 equals index 1 and is removed, leaving ["a","b"].
                        // The loop stops at 1, so an empty or one-item list is left unchanged.
                        for (int tCount = arrList.Count - 1; tCount >= 1; tCount += -1)
                        {
                            if (arrList[tCount].ToString() == arrList[tCount - 1].ToString())
                            {
                                arrList.RemoveAt(tCount);
                            }
                        }

                        bool hasMatch = false;
                        var grpFld1Data = "";

                        // One pass per distinct key, in sorted text order.
                        for (int i1 = 0; i1 <= arrList.Count - 1; i1++)
                        {
                            // If the ToString call throws, the exception is swallowed and
                            // grpFld1Data keeps the previous key's text, or "" for the first key.
                            try
                            {
                                grpFld1Data = arrList[i1].ToString();
                            }
                            catch (Exception ex)
                            {
                            }

                            // Reset for each key, since it carries the outcome of the previous
                            // key's scan.
                            hasMatch = false;

                            // Linear scan of table 0 on column 0, ended early by the break at the
                            // first match.
                            foreach (DataRow drw in dsVoV.Tables[0].Rows)
                            {
                                // A table 0 row whose column 0 is DBNull matches the "" key, so no
                                // extra empty-key row is added for it.
                                if (grpFld1Data == drw[0].ToString())
                                {
                                    hasMatch = true;
                                    break;
                                }
                            }

                            // Runs only for keys that only later tables have.
                            if (!hasMatch)
                            {
                                // Sets only the first column. The rest of the new row stays at
                                // each column's default, which is DBNull unless a DefaultValue is
                                // set. The later merges fill in the remaining columns. A null key
                                // ("") goes into a column that is not text as DBNull.
                                dsVoV.Tables[0].Rows.Add(new object[] { grpFld1Data == "" && dsVoV.Tables[0].Columns[0].DataType != typeof(string) ? DBNull.Value : grpFld1Data });
                            }
                        }

                        // Starts at 1 because table 0 is the target. With a single table the loop
                        // does not run.
                        for (int T3 = 1; T3 <= dsVoV.Tables.Count - 1; T3++)
                        {
                            // Both branches end up passing table 0, since the merge returns its
                            // first argument and the first call receives table 0. They differ only
                            // in where the column 0 name is read.
                            if (T3 == 1)
                            {
                                // Uses each table's own column 0 name, so the key column may be
                                // named differently in table 0 and in the later table.
                                dtblMerged = MergeDataTablesOneGroupLevel(dsVoV.Tables[0], dsVoV.Tables[T3], dsVoV.Tables[0].Columns[0].ColumnName, dsVoV.Tables[T3].Columns[0].ColumnName);
                            }
                            else
                            {
                                // Later tables are folded one at a time into the table that
                                // already holds the earlier merges, so their added columns
                                // accumulate.
                                dtblMerged = MergeDataTablesOneGroupLevel(dtblMerged, dsVoV.Tables[T3], dtblMerged.Columns[0].ColumnName, dsVoV.Tables[T3].Columns[0].ColumnName);
                            }
                        }

                        var dtv = new DataView();
                        dtv = new DataView(dtblMerged);
                        // The DataView sorts by the column's own type, so an int key column sorts
                        // numerically here even though the key pool above was sorted as text.
                        dtv.Sort = dtblMerged.Columns[0].ColumnName;
                        // ToTable copies the rows in view order into a new DataTable with the same
                        // columns. Table 0 in the DataSet keeps its unsorted row order.
                        DataTable dtblSorted = dtv.ToTable();

                        result = dtblSorted;
                        break;
                    // Two key columns. The flow is the same as in case 1, but keys are pooled as
                    // typed value pairs in a scratch table so they can be sorted by the columns'
                    // own types before duplicates are dropped.
                    case 2:
                    {
                        // Each entry becomes a two-item ArrayList holding one row's raw key
                        // values, in sorted order.
                        ArrayList arrList2 = new ArrayList();
                        // Scratch table holding only the two key columns, typed after table 0,
                        // with every table's key pair added to it.
                        DataTable newTable = new DataTable();

                        for (int tCount = 0; tCount <= dsVoV.Tables.Count - 1; tCount++)
                        {
                            var dtb = new DataTable();
                            dtb = dsVoV.Tables[tCount];
                            // Columns are defined from table 0 only, so later tables' key values
                            // are converted to table 0's types as they are added. A value that
                            // cannot convert throws, and the whole call returns an empty table.
                            if (tCount == 0)
                            {
                                newTable.Columns.Add(dtb.Columns[0].ColumnName, dtb.Columns[0].DataType);
                                newTable.Columns.Add(dtb.Columns[1].ColumnName, dtb.Columns[1].DataType);
                            }

                            foreach (DataRow drw in dtb.Rows)
                            {
                                // Values are taken by position, so the key columns must be the
                                // first two in every table, whatever their names.
                                newTable.Rows.Add(new object[] { drw[0], drw[1] });
                            }
                        }

                        var dtv2 = new DataView();
                        dtv2 = new DataView(newTable);
                        var newTable2 = new DataTable();
                        // Sorting on both columns puts equal pairs next to each other, which the
                        // backward dedupe relies on.
                        dtv2.Sort = newTable.Columns[0].ColumnName + ", " + newTable.Columns[1].ColumnName;
                        // ToTable returns the rows in view order. DBNull key values stay DBNull
                        // inside the pairs.
                        foreach (DataRow drw in dtv2.ToTable().Rows)
                        {
                            var TwoFlds = new ArrayList() { drw[0], drw[1] };
                            arrList2.Add(TwoFlds);
                        }

                        // Backward pass that drops a pair whose joined text equals the previous
                        // pair's. Example: sorted (A,1),(A,1),(A,2). Index 2 compares "A2" with
                        // "A1" and stays; index 1 compares "A1" with "A1" and is removed, leaving
                        // two pairs.
                        for (int i = arrList2.Count - 1; i >= 1; i += -1)
                        {
                            var TwoFlds = (ArrayList)arrList2[i];
                            var TwoFldsPrev = (ArrayList)arrList2[i - 1];
                            // The two parts are joined without a separator before comparing, and a
                            // DBNull part adds "".
                            if (TwoFlds[0].ToString() + TwoFlds[1].ToString() == TwoFldsPrev[0].ToString() + TwoFldsPrev[1].ToString())
                            {
                                arrList2.RemoveAt(i);
                            }
                        }

                        // Set for each pair to whether table 0 already holds that pair.
                        bool Found = false;
                        // fld1 and fld2 are reset to "" for each group in the loop below, so a
                        // DBNull key part reads as "".
                        object fld1 = null;
                        object fld2 = null;
                        object fld1a;
                        object fld2b;

                        // For each distinct pair, table 0 is searched and a row is added if the
                        // pair is absent.
                        for (int i = 0; i <= arrList2.Count - 1; i++)
                        {
                            var TwoFlds = (ArrayList)arrList2[i];
                            // Cleared here so a DBNull part does not keep the previous pair's
                            // text.
                            fld1 = "";
                            fld2 = "";
                            // A DBNull part is skipped here, so fld stays "" for it.
                            if (!DBNull.Value.Equals(TwoFlds[0]))
                            {
                                fld1 = TwoFlds[0].ToString();
                            }

                            if (!DBNull.Value.Equals(TwoFlds[1]))
                            {
                                fld2 = TwoFlds[1].ToString();
                            }

                            // Reset before each scan of table 0.
                            Found = false;

                            // Table 0 rows get the same DBNull-to-"" treatment as the pair, so
                            // both sides are compared as text on equal terms.
                            foreach (DataRow drw in dsVoV.Tables[0].Rows)
                            {
                                // DBNull.Value is one shared instance, so the reference comparison
                                // with == detects it.
                                if (drw[0] == System.DBNull.Value)
                                {
                                    fld1a = "";
                                }
                                else
                                {
                                    fld1a = drw[0].ToString();
                                }

                                if (drw[1] == System.DBNull.Value)
                                {
                                    fld2b = "";
                                }
                                else
                                {
                                    fld2b = drw[1].ToString();
                                }

                                // & evaluates both comparisons every time. Since both sides are
                                // plain string equality, the outcome is the same as with &&.
                                if (fld1.ToString() == fld1a.ToString() & fld2.ToString() == fld2b.ToString())
                                {
                                    Found = true;
                                    break;
                                }
                            }

                            // Table 0 receives only the key values here, and the merges below fill
                            // in the remaining columns.
                            if (!Found)
                            {
                                object nfld1;
                                object nfld2;
                                // For a DateTime key column an empty part is stored as DBNull,
                                // since "" cannot be converted to DateTime. Any other text, and
                                // every part for columns of other types, is stored as the string,
                                // and the DataRow converts it to the column type. A failed
                                // conversion throws into the catch.
                                if (dsVoV.Tables[0].Columns[0].DataType == System.Type.GetType("System.DateTime"))
                                {
                                    if (fld1.ToString() == "")
                                    {
                                        nfld1 = System.DBNull.Value;
                                    }
                                    else
                                    {
                                        nfld1 = fld1;
                                    }
                                }
                                else
                                {
                                    nfld1 = fld1;
                                }

                                // The same DBNull rule is applied to the second key column.
                                if (dsVoV.Tables[0].Columns[1].DataType == System.Type.GetType("System.DateTime"))
                                {
                                    if (fld2.ToString() == "")
                                    {
                                        nfld2 = System.DBNull.Value;
                                    }
                                    else
                                    {
                                        nfld2 = fld2;
                                    }
                                }
                                else
                                {
                                    nfld2 = fld2;
                                }

                                // Key parts go to columns 0 and 1 by position, and every other
                                // column starts at its default.
                                dsVoV.Tables[0].Rows.Add(new object[] { nfld1, nfld2 });
                            }
                        }

                        // Merges tables 1 onward into table 0, matching on the first two columns
                        // of each side.
                        for (int T3 = 1; T3 <= dsVoV.Tables.Count - 1; T3++)
                        {
                            if (T3 == 1)
                            {
                                // The first two names come from table 0 and the last two from the
                                // table being merged, in the order the merge method expects.
                                dtblMerged = MergeDataTablesTwoGroupLevel(dsVoV.Tables[0], dsVoV.Tables[T3], dsVoV.Tables[0].Columns[0].ColumnName, dsVoV.Tables[0].Columns[1].ColumnName, dsVoV.Tables[T3].Columns[0].ColumnName, dsVoV.Tables[T3].Columns[1].ColumnName);
                            }
                            else
                            {
                                // Table 0 at this point already holds the columns added by earlier
                                // merges.
                                dtblMerged = MergeDataTablesTwoGroupLevel(dtblMerged, dsVoV.Tables[T3], dtblMerged.Columns[0].ColumnName, dtblMerged.Columns[1].ColumnName, dsVoV.Tables[T3].Columns[0].ColumnName, dsVoV.Tables[T3].Columns[1].ColumnName);
                            }
                        }

                        var dtvSecond2 = new DataView();
                        dtvSecond2 = new DataView(dtblMerged);
                        // Sorts on both key columns. With the example pairs, the rows come out as
                        // (A,1) and then (A,2).
                        dtvSecond2.Sort = dtblMerged.Columns[0].ColumnName + ", " + dtblMerged.Columns[1].ColumnName;
                        DataTable dtblSorted2 = dtvSecond2.ToTable();
                        // The sorted copy is returned. Table 0 keeps its own row order.
                        result = dtblSorted2;
                        break;
                    }
                    // Three key columns. Pooling, sorting, dedupe, filling table 0 and merging
                    // follow case 2, with one more key part in each step.
                    case 3:
                    {
                        ArrayList arrList3 = new ArrayList();
                        // Scratch table with table 0's first three columns, which receives the key
                        // triple of every row of every table.
                        DataTable newTable3 = new DataTable();

                        for (int tCount = 0; tCount <= dsVoV.Tables.Count - 1; tCount++)
                        {
                            var dtb = new DataTable();
                            dtb = dsVoV.Tables[tCount];
                            if (tCount == 0)
                            {
                                // Column types come from table 0, so values from later tables are
                                // converted to them on Rows.Add.
                                newTable3.Columns.Add(dtb.Columns[0].ColumnName, dtb.Columns[0].DataType);
                                newTable3.Columns.Add(dtb.Columns[1].ColumnName, dtb.Columns[1].DataType);
                                newTable3.Columns.Add(dtb.Columns[2].ColumnName, dtb.Columns[2].DataType);
                            }

                            foreach (DataRow drw in dtb.Rows)
                            {
                                // Key parts are taken by position 0 to 2 in every table.
                                newTable3.Rows.Add(new object[] { drw[0], drw[1], drw[2] });
                            }
                        }

                        var dv = new DataView();
                        dv = new DataView(newTable3);
                        var newTable4 = new DataTable();
                        // A three-column sort, which brings equal triples next to each other for
                        // the dedupe pass.
                        dv.Sort = newTable3.Columns[0].ColumnName + ", " + newTable3.Columns[1].ColumnName + ", " + newTable3.Columns[2].ColumnName;
                        foreach (DataRow drw in dv.ToTable().Rows)
                        {
                            ArrayList ThrFlds = new ArrayList() { drw[0], drw[1], drw[2] };
                            arrList3.Add(ThrFlds);
                        }

                        // Backward pass that drops a triple whose joined text equals its
                        // predecessor's. Example: (A,1,x),(A,1,x),(B,1,x) gives "B1x" against
                        // "A1x", kept, then "A1x" against "A1x", removed.
                        for (int i = arrList3.Count - 1; i >= 1; i += -1)
                        {
                            ArrayList ThrFlds = (ArrayList)arrList3[i];
                            ArrayList ThrFldsP = (ArrayList)arrList3[i - 1];
                            if (ThrFlds[0].ToString() + ThrFlds[1].ToString() + ThrFlds[2].ToString() == ThrFldsP[0].ToString() + ThrFldsP[1].ToString() + ThrFldsP[2].ToString())
                            {
                                arrList3.RemoveAt(i);
                            }
                        }

                        bool Found = false;
                        // These are reset to "" for each group, so a DBNull part reads as "".
                        string fld1 = "";
                        string fld2 = "";
                        string fld3 = "";
                        string fld1b = "";
                        string fld2b = "";
                        string fld3b = "";

                        // One iteration per distinct triple.
                        for (int i = 0; i <= arrList3.Count - 1; i++)
                        {
                            ArrayList ThrFlds = (ArrayList)arrList3[i];
                            // Cleared for each triple, so a DBNull part reads as "" instead of
                            // keeping stale text.
                            fld1 = "";
                            fld2 = "";
                            fld3 = "";
                            if (!DBNull.Value.Equals(ThrFlds[0]))
                            {
                                fld1 = ThrFlds[0].ToString();
                            }

                            if (!DBNull.Value.Equals(ThrFlds[1]))
                            {
                                fld2 = ThrFlds[1].ToString();
                            }

                            if (!DBNull.Value.Equals(ThrFlds[2]))
                            {
                                fld3 = ThrFlds[2].ToString();
                            }

                            Found = false;

                            // Linear scan of table 0, with each DBNull part read as "" before
                            // comparing.
                            foreach (DataRow drw in dsVoV.Tables[0].Rows)
                            {
                                if (drw[0] == System.DBNull.Value)
                                {
                                    fld1b = "";
                                }
                                else
                                {
                                    fld1b = drw[0].ToString();
                                }

                                if (drw[1] == System.DBNull.Value)
                                {
                                    fld2b = "";
                                }
                                else
                                {
                                    fld2b = drw[1].ToString();
                                }

                                if (drw[2] == System.DBNull.Value)
                                {
                                    fld3b = "";
                                }
                                else
                                {
                                    fld3b = drw[2].ToString();
                                }

                                // All three parts must match as text for the triple to count as
                                // present in table 0.
                                if (fld1 == fld1b.ToString() & fld2 == fld2b.ToString() & fld3 == fld3b.ToString())
                                {
                                    Found = true;
                                    break;
                                }
                            }

                            // Adds a key-only row to table 0 for a triple found only in later
                            // tables.
                            if (!Found)
                            {
                                object nfld1;
                                object nfld2;
                                object nfld3;
                                // For DateTime columns an empty part becomes DBNull. Other parts
                                // are stored as text and converted by the DataRow, and a failed
                                // conversion goes to the catch.
                                if (dsVoV.Tables[0].Columns[0].DataType == System.Type.GetType("System.DateTime"))
                                {
                                    if (fld1 == "")
                                    {
                                        nfld1 = System.DBNull.Value;
                                    }
                                    else
                                    {
                                        nfld1 = fld1;
                                    }
                                }
                                else
                                {
                                    nfld1 = fld1;
                                }

                                if (dsVoV.Tables[0].Columns[1].DataType == System.Type.GetType("System.DateTime"))
                                {
                                    if (fld2 == "")
                                    {
                                        nfld2 = System.DBNull.Value;
                                    }
                                    else
                                    {
                                        nfld2 = fld2;
                                    }
                                }
                                else
                                {
                                    nfld2 = fld2;
                                }

                                if (dsVoV.Tables[0].Columns[2].DataType == System.Type.GetType("System.DateTime"))
                                {
                                    if (fld3 == "")
                                    {
                                        nfld3 = System.DBNull.Value;
                                    }
                                    else
                                    {
                                        nfld3 = fld3;
                                    }
                                }
                                else
                                {
                                    nfld3 = fld3;
                                }

                                // Columns 0 to 2 get the key, and the remaining columns start at
                                // their defaults.
                                dsVoV.Tables[0].Rows.Add(new object[] { nfld1, nfld2, nfld3 });
                            }
                        }

                        // Folds tables 1 onward into table 0 on their first three columns.
                        for (int T3 = 1; T3 <= dsVoV.Tables.Count - 1; T3++)
                        {
                            if (T3 == 1)
                            {
                                // The first three names are table 0's key columns and the last
                                // three belong to the table being merged.
                                dtblMerged = MergeDataTablesThreeGroupLevel(dsVoV.Tables[0], dsVoV.Tables[T3], dsVoV.Tables[0].Columns[0].ColumnName, dsVoV.Tables[0].Columns[1].ColumnName, dsVoV.Tables[0].Columns[2].ColumnName, dsVoV.Tables[T3].Columns[0].ColumnName, dsVoV.Tables[T3].Columns[1].ColumnName, dsVoV.Tables[T3].Columns[2].ColumnName);
                            }
                            else
                            {
                                dtblMerged = MergeDataTablesThreeGroupLevel(dtblMerged, dsVoV.Tables[T3], dtblMerged.Columns[0].ColumnName, dtblMerged.Columns[1].ColumnName, dtblMerged.Columns[2].ColumnName, dsVoV.Tables[T3].Columns[0].ColumnName, dsVoV.Tables[T3].Columns[1].ColumnName, dsVoV.Tables[T3].Columns[2].ColumnName);
                            }
                        }

                        // dtv reuses the variable declared in case 1. Case 1 has no braces, so its
                        // locals share the switch block's scope, and this assignment gives dtv its
                        // value before use.
                        dtv = new DataView();
                        dtv = new DataView(dtblMerged);
                        dtv.Sort = dtblMerged.Columns[0].ColumnName + ", " + dtblMerged.Columns[1].ColumnName + ", " + dtblMerged.Columns[2].ColumnName;
                        // Sorted copy of the merged table, and table 0 keeps its own row order.
                        DataTable dtblSorted3 = dtv.ToTable();
                        result = dtblSorted3;
                        break;
                    }
                    // Four key columns. The steps follow case 2 with four parts each: pool, sort,
                    // dedupe, fill table 0, merge and sort.
                    case 4: 
                    {
                        ArrayList arrList4 = new ArrayList();
                        // Scratch table typed after table 0's first four columns.
                        DataTable newTable5 = new DataTable();
                        for (int tCount = 0; tCount <= dsVoV.Tables.Count - 1; tCount++)
                        {
                            var dtb = new DataTable();
                            dtb = dsVoV.Tables[tCount];
                            if (tCount == 0)
                            {
                                // Only table 0's column definitions are used, and later tables'
                                // values are converted to these types as they are added.
                                newTable5.Columns.Add(dtb.Columns[0].ColumnName, dtb.Columns[0].DataType);
                                newTable5.Columns.Add(dtb.Columns[1].ColumnName, dtb.Columns[1].DataType);
                                newTable5.Columns.Add(dtb.Columns[2].ColumnName, dtb.Columns[2].DataType);
                                newTable5.Columns.Add(dtb.Columns[3].ColumnName, dtb.Columns[3].DataType);
                            }

                            foreach (DataRow drw in dtb.Rows)
                            {
                                // Takes the key quadruple by position from every row of every
                                // table.
                                newTable5.Rows.Add(new object[] { drw[0], drw[1], drw[2], drw[3] });
                            }
                        }

                        var dv4 = new DataView();
                        dv4 = new DataView(newTable5);
                        var newTable6 = new DataTable();
                        // Sorting on all four columns places equal quadruples next to each other.
                        dv4.Sort = newTable5.Columns[0].ColumnName + ", " + newTable5.Columns[1].ColumnName + ", " + newTable5.Columns[2].ColumnName + ", " + newTable5.Columns[3].ColumnName;
                        foreach (DataRow drw in dv4.ToTable().Rows)
                        {
                            ArrayList FoFlds = new ArrayList() { drw[0], drw[1], drw[2], drw[3] };
                            arrList4.Add(FoFlds);
                        }

                        // Backward pass comparing each quadruple's joined text with its
                        // predecessor's and removing the later one when they are equal, for
                        // example the second of two (A,1,x,2) entries.
                        for (int i = arrList4.Count - 1; i >= 1; i += -1)
                        {
                            ArrayList FoFlds = (ArrayList)arrList4[i];
                            ArrayList FoFldsP = (ArrayList)arrList4[i - 1];
                            if (FoFlds[0].ToString() + FoFlds[1].ToString() + FoFlds[2].ToString() + FoFlds[3].ToString() == FoFldsP[0].ToString() + FoFldsP[1].ToString() + FoFldsP[2].ToString() + FoFldsP[3].ToString())
                            {
                                arrList4.RemoveAt(i);
                            }
                        }

                        bool Found = false;
                        // These are reset to "" for each group, so a DBNull part reads as "".
                        string fld1 = "";
                        string fld2 = "";
                        string fld3 = "";
                        string fld4 = "";
                        string fld1b = "";
                        string fld2b = "";
                        string fld3b = "";
                        string fld4b = "";
                        // One pass per distinct quadruple, searching table 0 and adding a row when
                        // the quadruple is absent.
                        for (int i = 0; i <= arrList4.Count - 1; i++)
                        {
                            ArrayList FoFlds = (ArrayList)arrList4[i];
                            fld1 = "";
                            fld2 = "";
                            fld3 = "";
                            fld4 = "";

                            // Cleared for each quadruple, so a skipped DBNull part stays "".
                            if (!DBNull.Value.Equals(FoFlds[0]))
                            {
                                fld1 = FoFlds[0].ToString();
                            }

                            if (!DBNull.Value.Equals(FoFlds[1]))
                            {
                                fld2 = FoFlds[1].ToString();
                            }

                            if (!DBNull.Value.Equals(FoFlds[2]))
                            {
                                fld3 = FoFlds[2].ToString();
                            }

                            if (!DBNull.Value.Equals(FoFlds[3]))
                            {
                                fld4 = FoFlds[3].ToString();
                            }

                            Found = false;

                            // Linear scan of table 0, reading each DBNull key part as "".
                            foreach (DataRow drw in dsVoV.Tables[0].Rows)
                            {
                                if (drw[0] == System.DBNull.Value)
                                {
                                    fld1b = "";
                                }
                                else
                                {
                                    fld1b = drw[0].ToString();
                                }

                                if (drw[1] == System.DBNull.Value)
                                {
                                    fld2b = "";
                                }
                                else
                                {
                                    fld2b = drw[1].ToString();
                                }

                                if (drw[2] == System.DBNull.Value)
                                {
                                    fld3b = "";
                                }
                                else
                                {
                                    fld3b = drw[2].ToString();
                                }

                                if (drw[3] == System.DBNull.Value)
                                {
                                    fld4b = "";
                                }
                                else
                                {
                                    fld4b = drw[3].ToString();
                                }

                                // A match needs all four parts equal as text.
                                if (fld1 == fld1b.ToString() & fld2 == fld2b.ToString() & fld3 == fld3b.ToString() & fld4 == fld4b.ToString())
                                {
                                    Found = true;
                                    break;
                                }
                            }

                            // Adds a key-only row to table 0 for a quadruple that only later
                            // tables hold.
                            if (!Found)
                            {
                                // Each value is overwritten by the branches below before the row
                                // is added.
                                object nfld1 = null;
                                object nfld2 = null;
                                object nfld3 = null;
                                object nfld4 = null;
                                // DateTime columns get DBNull for an empty part. Other parts are
                                // stored as text for the DataRow to convert.
                                if (dsVoV.Tables[0].Columns[0].DataType == System.Type.GetType("System.DateTime"))
                                {
                                    if (fld1 == "")
                                    {
                                        nfld1 = System.DBNull.Value;
                                    }
                                    else
                                    {
                                        nfld1 = fld1;
                                    }
                                }
                                else
                                {
                                    nfld1 = fld1;
                                }

                                if (dsVoV.Tables[0].Columns[1].DataType == System.Type.GetType("System.DateTime"))
                                {
                                    if (fld2 == "")
                                    {
                                        nfld2 = System.DBNull.Value;
                                    }
                                    else
                                    {
                                        nfld2 = fld2;
                                    }
                                }
                                else
                                {
                                    nfld2 = fld2;
                                }

                                if (dsVoV.Tables[0].Columns[2].DataType == System.Type.GetType("System.DateTime"))
                                {
                                    if (fld3 == "")
                                    {
                                        nfld3 = System.DBNull.Value;
                                    }
                                    else
                                    {
                                        nfld3 = fld3;
                                    }
                                }
                                else
                                {
                                    nfld3 = fld3;
                                }

                                if (dsVoV.Tables[0].Columns[3].DataType == System.Type.GetType("System.DateTime"))
                                {
                                    if (fld4 == "")
                                    {
                                        nfld4 = System.DBNull.Value;
                                    }
                                    else
                                    {
                                        nfld4 = fld4;
                                    }
                                }
                                else
                                {
                                    nfld4 = fld4;
                                }

                                // Columns 0 to 3 get the key, and the other columns start at their
                                // defaults.
                                dsVoV.Tables[0].Rows.Add(new object[] { nfld1, nfld2, nfld3, nfld4 });
                            }
                        }

                        // Folds tables 1 onward into table 0 on their first four columns.
                        for (int T3 = 1; T3 <= dsVoV.Tables.Count - 1; T3++)
                        {
                            if (T3 == 1)
                            {
                                // The first four names come from table 0 and the last four from
                                // the table being merged.
                                dtblMerged = MergeDataTablesFourGroupLevel(dsVoV.Tables[0], dsVoV.Tables[T3], dsVoV.Tables[0].Columns[0].ColumnName, dsVoV.Tables[0].Columns[1].ColumnName, dsVoV.Tables[0].Columns[2].ColumnName, dsVoV.Tables[0].Columns[3].ColumnName, dsVoV.Tables[T3].Columns[0].ColumnName, dsVoV.Tables[T3].Columns[1].ColumnName, dsVoV.Tables[T3].Columns[2].ColumnName, dsVoV.Tables[T3].Columns[3].ColumnName);
                            }
                            else
                            {
                                dtblMerged = MergeDataTablesFourGroupLevel(dtblMerged, dsVoV.Tables[T3], dtblMerged.Columns[0].ColumnName, dtblMerged.Columns[1].ColumnName, dtblMerged.Columns[2].ColumnName, dtblMerged.Columns[3].ColumnName, dsVoV.Tables[T3].Columns[0].ColumnName, dsVoV.Tables[T3].Columns[1].ColumnName, dsVoV.Tables[T3].Columns[2].ColumnName, dsVoV.Tables[T3].Columns[3].ColumnName);
                            }
                        }

                        dtv = new DataView();
                        dtv = new DataView(dtblMerged);
                        // Sort string lists the four key columns in key order.
                        dtv.Sort = dtblMerged.Columns[0].ColumnName + ", " + dtblMerged.Columns[1].ColumnName + ", " + dtblMerged.Columns[2].ColumnName + ", " + dtblMerged.Columns[3].ColumnName;
                        DataTable dtblSorted4 = dtv.ToTable();
                        // The sorted copy is returned, while table 0 in the DataSet stays
                        // unsorted.
                        result = dtblSorted4;
                        break;
                    }
                    // Five key columns. The steps follow case 2 with five parts each.
                    case 5: 
                    {
                        ArrayList arrList5 = new ArrayList();
                        // Scratch table typed after table 0's first five columns.
                        DataTable newTable7 = new DataTable();
                        for (int tCount = 0; tCount <= dsVoV.Tables.Count - 1; tCount++)
                        {
                            var dtb = new DataTable();
                            dtb = dsVoV.Tables[tCount];
                            if (tCount == 0)
                            {
                                // Later tables' key values are converted to these table 0 types on
                                // Rows.Add.
                                newTable7.Columns.Add(dtb.Columns[0].ColumnName, dtb.Columns[0].DataType);
                                newTable7.Columns.Add(dtb.Columns[1].ColumnName, dtb.Columns[1].DataType);
                                newTable7.Columns.Add(dtb.Columns[2].ColumnName, dtb.Columns[2].DataType);
                                newTable7.Columns.Add(dtb.Columns[3].ColumnName, dtb.Columns[3].DataType);
                                newTable7.Columns.Add(dtb.Columns[4].ColumnName, dtb.Columns[4].DataType);
                            }

                            foreach (DataRow drw in dtb.Rows)
                            {
                                // Key parts are taken by position 0 to 4.
                                newTable7.Rows.Add(new object[] { drw[0], drw[1], drw[2], drw[3], drw[4] });
                            }
                        }

                        var dv5 = new DataView();
                        dv5 = new DataView(newTable7);
                        var newTable8 = new DataTable();
                        // A five-column sort brings equal key sets together for the dedupe pass.
                        dv5.Sort = newTable7.Columns[0].ColumnName + ", " + newTable7.Columns[1].ColumnName + ", " + newTable7.Columns[2].ColumnName + ", " + newTable7.Columns[3].ColumnName + ", " + newTable7.Columns[4].ColumnName;
                        foreach (DataRow drw in dv5.ToTable().Rows)
                        {
                            ArrayList FvFlds = new ArrayList() { drw[0], drw[1], drw[2], drw[3], drw[4] };
                            arrList5.Add(FvFlds);
                        }

                        // Backward pass that removes an entry whose joined five-part text equals
                        // its predecessor's.
                        for (int i = arrList5.Count - 1; i >= 1; i += -1)
                        {
                            ArrayList FvFlds = (ArrayList)arrList5[i];
                            ArrayList FvFldsP = (ArrayList)arrList5[i - 1];
                            if (FvFlds[0].ToString() + FvFlds[1].ToString() + FvFlds[2].ToString() + FvFlds[3].ToString() + FvFlds[4].ToString() == FvFldsP[0].ToString() + FvFldsP[1].ToString() + FvFldsP[2].ToString() + FvFldsP[3].ToString() + FvFldsP[4].ToString())
                            {
                                arrList5.RemoveAt(i);
                            }
                        }

                        bool Found = false;
                        // These are reset to "" for each group, so a DBNull part reads as "".
                        string fld1 = "";
                        string fld2 = "";
                        string fld3 = "";
                        string fld4 = "";
                        string fld5 = "";
                        string fld1b = "";
                        string fld2b = "";
                        string fld3b = "";
                        string fld4b = "";
                        string fld5b = "";

                        // For each distinct five-part key, table 0 is searched and a row is added
                        // if the key is missing.
                        for (int i = 0; i <= arrList5.Count - 1; i++)
                        {
                            ArrayList FvFlds = (ArrayList)arrList5[i];
                            // Cleared per key, so a DBNull part stays "".
                            fld1 = "";
                            fld2 = "";
                            fld3 = "";
                            fld4 = "";
                            fld5 = "";

                            if (!DBNull.Value.Equals(FvFlds[0]))
                            {
                                fld1 = FvFlds[0].ToString();
                            }

                            if (!DBNull.Value.Equals(FvFlds[1]))
                            {
                                fld2 = FvFlds[1].ToString();
                            }

                            if (!DBNull.Value.Equals(FvFlds[2]))
                            {
                                fld3 = FvFlds[2].ToString();
                            }

                            if (!DBNull.Value.Equals(FvFlds[3]))
                            {
                                fld4 = FvFlds[3].ToString();
                            }

                            if (!DBNull.Value.Equals(FvFlds[4]))
                            {
                                fld5 = FvFlds[4].ToString();
                            }

                            Found = false;

                            // Linear scan of table 0 with DBNull parts read as "".
                            foreach (DataRow drw in dsVoV.Tables[0].Rows)
                            {
                                if (drw[0] == System.DBNull.Value)
                                {
                                    fld1b = "";
                                }
                                else
                                {
                                    fld1b = drw[0].ToString();
                                }

                                if (drw[1] == System.DBNull.Value)
                                {
                                    fld2b = "";
                                }
                                else
                                {
                                    fld2b = drw[1].ToString();
                                }

                                if (drw[2] == System.DBNull.Value)
                                {
                                    fld3b = "";
                                }
                                else
                                {
                                    fld3b = drw[2].ToString();
                                }

                                if (drw[3] == System.DBNull.Value)
                                {
                                    fld4b = "";
                                }
                                else
                                {
                                    fld4b = drw[3].ToString();
                                }

                                if (drw[4] == System.DBNull.Value)
                                {
                                    fld5b = "";
                                }
                                else
                                {
                                    fld5b = drw[4].ToString();
                                }

                                // All five parts must match as text.
                                if (fld1 == fld1b.ToString() & fld2 == fld2b.ToString() & fld3 == fld3b.ToString() & fld4 == fld4b.ToString() & fld5 == fld5b.ToString())
                                {
                                    Found = true;
                                    break;
                                }
                            }

                            // Adds a key-only row to table 0 for a key that only later tables
                            // hold.
                            if (!Found)
                            {
                                object nfld1;
                                object nfld2;
                                object nfld3;
                                object nfld4;
                                object nfld5;
                                // DateTime columns get DBNull for an empty part, and other parts
                                // go in as text for the DataRow to convert.
                                if (dsVoV.Tables[0].Columns[0].DataType == System.Type.GetType("System.DateTime"))
                                {
                                    if (fld1 == "")
                                    {
                                        nfld1 = System.DBNull.Value;
                                    }
                                    else
                                    {
                                        nfld1 = fld1;
                                    }
                                }
                                else
                                {
                                    nfld1 = fld1;
                                }

                                if (dsVoV.Tables[0].Columns[1].DataType == System.Type.GetType("System.DateTime"))
                                {
                                    if (fld2 == "")
                                    {
                                        nfld2 = System.DBNull.Value;
                                    }
                                    else
                                    {
                                        nfld2 = fld2;
                                    }
                                }
                                else
                                {
                                    nfld2 = fld2;
                                }

                                if (dsVoV.Tables[0].Columns[2].DataType == System.Type.GetType("System.DateTime"))
                                {
                                    if (fld3 == "")
                                    {
                                        nfld3 = System.DBNull.Value;
                                    }
                                    else
                                    {
                                        nfld3 = fld3;
                                    }
                                }
                                else
                                {
                                    nfld3 = fld3;
                                }

                                if (dsVoV.Tables[0].Columns[3].DataType == System.Type.GetType("System.DateTime"))
                                {
                                    if (fld4 == "")
                                    {
                                        nfld4 = System.DBNull.Value;
                                    }
                                    else
                                    {
                                        nfld4 = fld4;
                                    }
                                }
                                else
                                {
                                    nfld4 = fld4;
                                }

                                if (dsVoV.Tables[0].Columns[4].DataType == System.Type.GetType("System.DateTime"))
                                {
                                    if (fld5 == "")
                                    {
                                        nfld5 = System.DBNull.Value;
                                    }
                                    else
                                    {
                                        nfld5 = fld5;
                                    }
                                }
                                else
                                {
                                    nfld5 = fld5;
                                }

                                // Columns 0 to 4 get the key, and the rest start at their
                                // defaults.
                                dsVoV.Tables[0].Rows.Add(new object[] { nfld1, nfld2, nfld3, nfld4, nfld5 });
                            }
                        }

                        // Folds tables 1 onward into table 0 on their first five columns.
                        for (int T3 = 1; T3 <= dsVoV.Tables.Count - 1; T3++)
                        {
                            if (T3 == 1)
                            {
                                // The first five names are table 0's and the last five belong to
                                // the table being merged.
                                dtblMerged = MergeDataTablesFiveGroupLevel(dsVoV.Tables[0], dsVoV.Tables[T3], dsVoV.Tables[0].Columns[0].ColumnName, dsVoV.Tables[0].Columns[1].ColumnName, dsVoV.Tables[0].Columns[2].ColumnName, dsVoV.Tables[0].Columns[3].ColumnName, dsVoV.Tables[0].Columns[4].ColumnName, dsVoV.Tables[T3].Columns[0].ColumnName, dsVoV.Tables[T3].Columns[1].ColumnName, dsVoV.Tables[T3].Columns[2].ColumnName, dsVoV.Tables[T3].Columns[3].ColumnName, dsVoV.Tables[T3].Columns[4].ColumnName);
                            }
                            else
                            {
                                dtblMerged = MergeDataTablesFiveGroupLevel(dtblMerged, dsVoV.Tables[T3], dtblMerged.Columns[0].ColumnName, dtblMerged.Columns[1].ColumnName, dtblMerged.Columns[2].ColumnName, dtblMerged.Columns[3].ColumnName, dtblMerged.Columns[4].ColumnName, dsVoV.Tables[T3].Columns[0].ColumnName, dsVoV.Tables[T3].Columns[1].ColumnName, dsVoV.Tables[T3].Columns[2].ColumnName, dsVoV.Tables[T3].Columns[3].ColumnName, dsVoV.Tables[T3].Columns[4].ColumnName);
                            }
                        }

                        dtv = new DataView();
                        dtv = new DataView(dtblMerged);
                        // Sort string lists the five key columns in key order.
                        dtv.Sort = dtblMerged.Columns[0].ColumnName + ", " + dtblMerged.Columns[1].ColumnName + ", " + dtblMerged.Columns[2].ColumnName + ", " + dtblMerged.Columns[3].ColumnName + ", " + dtblMerged.Columns[4].ColumnName;
                        DataTable dtblSorted5 = dtv.ToTable();

                        // Sorted copy of the merged table.
                        result = dtblSorted5;
                        break;
                    }
                    // Six key columns. The steps follow case 2 with six parts each.
                    case 6: 
                    {
                        ArrayList arrList6 = new ArrayList();
                        // Scratch table typed after table 0's first six columns.
                        DataTable newTable9 = new DataTable();

                        for (int tCount = 0; tCount <= dsVoV.Tables.Count - 1; tCount++)
                        {
                            var dtb = new DataTable();
                            dtb = dsVoV.Tables[tCount];
                            if (tCount == 0)
                            {
                                // Later tables' values are converted to these types on Rows.Add,
                                // and a failed conversion goes to the catch.
                                newTable9.Columns.Add(dtb.Columns[0].ColumnName, dtb.Columns[0].DataType);
                                newTable9.Columns.Add(dtb.Columns[1].ColumnName, dtb.Columns[1].DataType);
                                newTable9.Columns.Add(dtb.Columns[2].ColumnName, dtb.Columns[2].DataType);
                                newTable9.Columns.Add(dtb.Columns[3].ColumnName, dtb.Columns[3].DataType);
                                newTable9.Columns.Add(dtb.Columns[4].ColumnName, dtb.Columns[4].DataType);
                                newTable9.Columns.Add(dtb.Columns[5].ColumnName, dtb.Columns[5].DataType);
                            }

                            foreach (DataRow drw in dtb.Rows)
                            {
                                // Key parts are taken by position 0 to 5.
                                newTable9.Rows.Add(new object[] { drw[0], drw[1], drw[2], drw[3], drw[4], drw[5] });
                            }
                        }

                        var dv6 = new DataView();
                        dv6 = new DataView(newTable9);
                        var newTable10 = new DataTable();
                        // A six-column sort brings equal key sets together.
                        dv6.Sort = newTable9.Columns[0].ColumnName + ", " + newTable9.Columns[1].ColumnName + ", " + newTable9.Columns[2].ColumnName + ", " + newTable9.Columns[3].ColumnName + ", " + newTable9.Columns[4].ColumnName + ", " + newTable9.Columns[5].ColumnName;
                        foreach (DataRow drw in dv6.ToTable().Rows)
                        {
                            ArrayList SvFlds = new ArrayList() { drw[0], drw[1], drw[2], drw[3], drw[4], drw[5] };
                            arrList6.Add(SvFlds);
                        }

                        // Backward pass that removes an entry whose joined six-part text equals
                        // its predecessor's.
                        for (int i = arrList6.Count - 1; i >= 1; i += -1)
                        {
                            ArrayList SvFlds = (ArrayList)arrList6[i];
                            ArrayList SvFldsP = (ArrayList)arrList6[i - 1];
                            if (SvFlds[0].ToString() + SvFlds[1].ToString() + SvFlds[2].ToString() + SvFlds[3].ToString() + SvFlds[4].ToString() + SvFlds[5].ToString() == SvFldsP[0].ToString() + SvFldsP[1].ToString() + SvFldsP[2].ToString() + SvFldsP[3].ToString() + SvFldsP[4].ToString() + SvFldsP[5].ToString())
                            {
                                arrList6.RemoveAt(i);
                            }
                        }

                        bool Found = false;
                        // These are reset to "" for each group, so a DBNull part reads as "".
                        string fld1 = "";
                        string fld2 = "";
                        string fld3 = "";
                        string fld4 = "";
                        string fld5 = "";
                        string fld6 = "";
                        string fld1b = "";
                        string fld2b = "";
                        string fld3b = "";
                        string fld4b = "";
                        string fld5b = "";
                        string fld6b = "";

                        // For each distinct six-part key, table 0 is searched and a row is added
                        // if the key is missing.
                        for (int i = 0; i <= arrList6.Count - 1; i++)
                        {
                            ArrayList SvFlds = (ArrayList)arrList6[i];
                            // Cleared per key, so a DBNull part stays "".
                            fld1 = "";
                            fld2 = "";
                            fld3 = "";
                            fld4 = "";
                            fld5 = "";
                            fld6 = "";

                            if (!DBNull.Value.Equals(SvFlds[0]))
                            {
                                fld1 = SvFlds[0].ToString();
                            }

                            if (!DBNull.Value.Equals(SvFlds[1]))
                            {
                                fld2 = SvFlds[1].ToString();
                            }

                            if (!DBNull.Value.Equals(SvFlds[2]))
                            {
                                fld3 = SvFlds[2].ToString();
                            }

                            if (!DBNull.Value.Equals(SvFlds[3]))
                            {
                                fld4 = SvFlds[3].ToString();
                            }

                            if (!DBNull.Value.Equals(SvFlds[4]))
                            {
                                fld5 = SvFlds[4].ToString();
                            }

                            if (!DBNull.Value.Equals(SvFlds[5]))
                            {
                                fld6 = SvFlds[5].ToString();
                            }

                            Found = false;

                            // Linear scan of table 0, reading DBNull parts as "".
                            foreach (DataRow drw in dsVoV.Tables[0].Rows)
                            {
                                if (drw[0] == System.DBNull.Value)
                                {
                                    fld1b = "";
                                }
                                else
                                {
                                    fld1b = drw[0].ToString();
                                }

                                if (drw[1] == System.DBNull.Value)
                                {
                                    fld2b = "";
                                }
                                else
                                {
                                    fld2b = drw[1].ToString();
                                }

                                if (drw[2] == System.DBNull.Value)
                                {
                                    fld3b = "";
                                }
                                else
                                {
                                    fld3b = drw[2].ToString();
                                }

                                if (drw[3] == System.DBNull.Value)
                                {
                                    fld4b = "";
                                }
                                else
                                {
                                    fld4b = drw[3].ToString();
                                }

                                if (drw[4] == System.DBNull.Value)
                                {
                                    fld5b = "";
                                }
                                else
                                {
                                    fld5b = drw[4].ToString();
                                }

                                if (drw[5] == System.DBNull.Value)
                                {
                                    fld6b = "";
                                }
                                else
                                {
                                    fld6b = drw[5].ToString();
                                }

                                // All six parts must match as text.
                                if (fld1 == fld1b.ToString() & fld2 == fld2b.ToString() & fld3 == fld3b.ToString() & fld4 == fld4b.ToString() & fld5 == fld5b.ToString() & fld6 == fld6b.ToString())
                                {
                                    Found = true;
                                    break;
                                }
                            }

                            // Adds a key-only row to table 0 for a key held only by later tables.
                            if (!Found)
                            {
                                object nfld1;
                                object nfld2;
                                object nfld3;
                                object nfld4;
                                object nfld5;
                                object nfld6;
                                // DateTime columns get DBNull for an empty part, and other parts
                                // go in as text for the DataRow to convert.
                                if (dsVoV.Tables[0].Columns[0].DataType == System.Type.GetType("System.DateTime"))
                                {
                                    if (fld1 == "")
                                    {
                                        nfld1 = System.DBNull.Value;
                                    }
                                    else
                                    {
                                        nfld1 = fld1;
                                    }
                                }
                                else
                                {
                                    nfld1 = fld1;
                                }

                                if (dsVoV.Tables[0].Columns[1].DataType == System.Type.GetType("System.DateTime"))
                                {
                                    if (fld2 == "")
                                    {
                                        nfld2 = System.DBNull.Value;
                                    }
                                    else
                                    {
                                        nfld2 = fld2;
                                    }
                                }
                                else
                                {
                                    nfld2 = fld2;
                                }

                                if (dsVoV.Tables[0].Columns[2].DataType == System.Type.GetType("System.DateTime"))
                                {
                                    if (fld3 == "")
                                    {
                                        nfld3 = System.DBNull.Value;
                                    }
                                    else
                                    {
                                        nfld3 = fld3;
                                    }
                                }
                                else
                                {
                                    nfld3 = fld3;
                                }

                                if (dsVoV.Tables[0].Columns[3].DataType == System.Type.GetType("System.DateTime"))
                                {
                                    if (fld4 == "")
                                    {
                                        nfld4 = System.DBNull.Value;
                                    }
                                    else
                                    {
                                        nfld4 = fld4;
                                    }
                                }
                                else
                                {
                                    nfld4 = fld4;
                                }

                                if (dsVoV.Tables[0].Columns[4].DataType == System.Type.GetType("System.DateTime"))
                                {
                                    if (fld5 == "")
                                    {
                                        nfld5 = System.DBNull.Value;
                                    }
                                    else
                                    {
                                        nfld5 = fld5;
                                    }
                                }
                                else
                                {
                                    nfld5 = fld5;
                                }

                                if (dsVoV.Tables[0].Columns[5].DataType == System.Type.GetType("System.DateTime"))
                                {
                                    if (fld6 == "")
                                    {
                                        nfld6 = System.DBNull.Value;
                                    }
                                    else
                                    {
                                        nfld6 = fld6;
                                    }
                                }
                                else
                                {
                                    nfld6 = fld6;
                                }

                                // Columns 0 to 5 get the key, and the rest start at their
                                // defaults.
                                dsVoV.Tables[0].Rows.Add(new object[] { nfld1, nfld2, nfld3, nfld4, nfld5, nfld6 });
                            }
                        }

                        // Folds tables 1 onward into table 0 on their first six columns.
                        for (int T3 = 1; T3 <= dsVoV.Tables.Count - 1; T3++)
                        {
                            if (T3 == 1)
                            {
                                // The first six names come from table 0 and the last six from the
                                // table being merged.
                                dtblMerged = MergeDataTablesSixGroupLevel(dsVoV.Tables[0], dsVoV.Tables[T3], dsVoV.Tables[0].Columns[0].ColumnName, dsVoV.Tables[0].Columns[1].ColumnName, dsVoV.Tables[0].Columns[2].ColumnName, dsVoV.Tables[0].Columns[3].ColumnName, dsVoV.Tables[0].Columns[4].ColumnName, dsVoV.Tables[0].Columns[5].ColumnName, dsVoV.Tables[T3].Columns[0].ColumnName, dsVoV.Tables[T3].Columns[1].ColumnName, dsVoV.Tables[T3].Columns[2].ColumnName, dsVoV.Tables[T3].Columns[3].ColumnName, dsVoV.Tables[T3].Columns[4].ColumnName, dsVoV.Tables[T3].Columns[5].ColumnName);
                            }
                            else
                            {
                                dtblMerged = MergeDataTablesSixGroupLevel(dtblMerged, dsVoV.Tables[T3], dtblMerged.Columns[0].ColumnName, dtblMerged.Columns[1].ColumnName, dtblMerged.Columns[2].ColumnName, dtblMerged.Columns[3].ColumnName, dtblMerged.Columns[4].ColumnName, dtblMerged.Columns[5].ColumnName, dsVoV.Tables[T3].Columns[0].ColumnName, dsVoV.Tables[T3].Columns[1].ColumnName, dsVoV.Tables[T3].Columns[2].ColumnName, dsVoV.Tables[T3].Columns[3].ColumnName, dsVoV.Tables[T3].Columns[4].ColumnName, dsVoV.Tables[T3].Columns[5].ColumnName);
                            }
                        }

                        dtv = new DataView();
                        dtv = new DataView(dtblMerged);
                        // Sort string lists the six key columns in key order.
                        dtv.Sort = dtblMerged.Columns[0].ColumnName + ", " + dtblMerged.Columns[1].ColumnName + ", " + dtblMerged.Columns[2].ColumnName + ", " + dtblMerged.Columns[3].ColumnName + ", " + dtblMerged.Columns[4].ColumnName + ", " + dtblMerged.Columns[5].ColumnName;
                        DataTable dtblSorted6 = dtv.ToTable();
                        // Sorted copy of the merged table.
                        result = dtblSorted6;
                        break;
                    }
                    // Levels outside 1 to 6, including 0 and negative values, return an empty
                    // table and leave dsVoV unchanged.
                    default:
                        result = new System.Data.DataTable();
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one partway through a case, returns an empty table. Rows
                // and columns already added to or removed from dsVoV's tables stay as they are.
                result = new System.Data.DataTable();
            }
            // Either the sorted merge, or an empty DataTable for an unknown level or an exception.
            return result;
        }
    }
}
