/*
 * Flattens a multidimensional query result into a DataTable, and separately turns a JSON
 * drill-down reply into a table of strings. PopulateDeepSeeTable reads the first result axis into
 * a tree of ColGroup and every later axis into a tree of RowGroup, collecting measure names as it
 * goes. It then adds a string column for each group level name and a decimal column for each
 * measure. The AddRowsForGroups family walks both trees and writes one row per leaf, taking the
 * measure values in order from the cell array through the shared Cell cursor. ConvertTableTypes
 * then retypes the columns, and a comma-separated row query also has its partly empty columns
 * folded into one.
 */
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.MDX;
using NorvaVel.Reports.Core.Models.Views;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.VisualBasic;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace NorvaVel.Reports.Services
{
    /// <summary>
    /// Holds one piece of state, the Cell cursor. A table build advances it through every
    /// row-writing helper, and PopulateDeepSeeTable resets it to zero before each build.
    /// </summary>
    public class MDXService : IMDXService
    {
        /// <summary>
        /// Index of the next cell array entry to read. Each written row takes CellColCount
        /// consecutive entries and moves the cursor on by that many. The order in which the helpers
        /// emit rows therefore decides which cells land in which row: with 2 measures, the third
        /// row reads entries 4 and 5.
        /// </summary>
        private int Cell;

        #region Cube Methods

        /// <summary>
        /// Maps the labels produced by ReturnMDXDatatype to a column type. "Date" gives DateTime,
        /// "Decimal" gives decimal, and any other text, null included, falls to the default and
        /// gives string.
        /// </summary>
        private Type ReturnColumnType(string Value)
        {
            Type result;

            try
            {
                switch (Value)
                {
                    case "Date":
                        result = typeof(DateTime);
                        break;
                    case "Decimal":
                        result = typeof(decimal);
                        break;
                    default:
                        result = typeof(string);
                        break;
                }

                return result;
            }
            catch (Exception ex)
            {
            }

            return typeof(string);
        }

        /// <summary>
        /// Classifies one cell text as "Date", "Decimal" or "String". A null value throws on Length
        /// inside the try and falls through to "String", as does text that parses as neither a date
        /// nor a number.
        /// </summary>
        private string ReturnMDXDatatype(string Value)
        {
            try
            {
                decimal dec;

                // Only text longer than five characters with no dot is tried as a date. So "12345"
                // skips the date test and comes out "Decimal", and "12.5" can never be a date.
                if (Value.Length > 5 && Value.Contains(".") == false)
                {
                    DateTime testDate;
                    // TryParse without a format provider uses the current culture, so the same
                    // text can classify differently under another culture setting.
                    if (DateTime.TryParse(Value, out testDate))
                    {
                        return "Date";
                    }
                }

                // Runs for short text, dotted text and anything that failed the date test, so
                // "123456" becomes "Decimal" unless it parses as a date first.
                if (decimal.TryParse(Value, out dec))
                {
                    return "Decimal";
                }
            }
            catch (Exception ex)
            {
            }

            return "String";
        }

        /// <summary>
        /// Rebuilds the table with typed columns. The last Measures columns are typed from the
        /// report's measure definitions and the rest by scanning their values, then every row is
        /// imported into the new table. Any exception, such as casting a DBNull cell to string,
        /// makes the method return the input table as it stands, possibly with some empty strings
        /// already replaced by DBNull.
        /// </summary>
        private DataTable ConvertTableTypes(DataTable Table, int Measures, ViewInfo CurrentReport)
        {
            DataTable newTable = new DataTable();
            List<Type> columns = new List<Type>();

            try
            {
                // Ordinal of the first measure column. With 5 columns and 2 measures, Count is 3,
                // so columns 3 and 4 take their types from the measure list and columns 0 to 2 are
                // scanned.
                var Count = Table.Columns.Count - Measures;

                for (var ca = 0; ca <= Table.Columns.Count - 1; ca++)
                {
                    if (ca >= Count)
                    {
                        // With no measure definitions in the report, every measure column becomes
                        // decimal, the same type PopulateDeepSeeTable gives those columns.
                        if (CurrentReport.Measures.Count == 0)
                        {
                            columns.Add(typeof(decimal));
                        }
                        else
                        {
                            // Looks the column up by measure name and maps its Datatype code.
                            // Codes 2 and 6 both give DateTime, 3 gives int, 26 gives decimal, and
                            // 1 or any other code gives string. When no definition has this
                            // column's name, nothing is added, the type list ends up shorter than
                            // the column list, and the index error below lands in the catch.
                            for (var cc = 0; cc <= CurrentReport.Measures.Count - 1; cc++)
                            {
                                if (CurrentReport.Measures[cc].Name == Table.Columns[ca].ColumnName)
                                {
                                    switch (CurrentReport.Measures[cc].Datatype)
                                    {
                                        case 1:
                                            columns.Add(typeof(string));
                                            break;
                                        case 2:
                                            columns.Add(typeof(DateTime));
                                            break;
                                        case 3:
                                            columns.Add(typeof(int));
                                            break;
                                        case 26:
                                            columns.Add(typeof(decimal));
                                            break;
                                        case 6:
                                            columns.Add(typeof(DateTime));
                                            break;
                                        default:
                                            columns.Add(typeof(string));
                                            break;
                                    }

                                    // Stops at the first definition with this name, so a later
                                    // definition with the same name is never read.
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // A scanned column starts as string and keeps that type when the table has
                        // no rows.
                        var lastType = typeof(string);

                        for (var cb = 0; cb <= Table.Rows.Count - 1; cb++)
                        {
                            // Without a null marker, the first row sets the type and later empty
                            // strings become DBNull. Values of the same type keep it, and the
                            // first value of a different type settles the column as string and
                            // ends the scan. For example, "1", "2.5", "abc" gives decimal,
                            // decimal, then a mismatch, so the column becomes string.
                            if (CurrentReport.NullValueText == "")
                            {
                                var row = Table.Rows[cb];
                                // The string cast throws on a DBNull or non-string cell, which
                                // sends the whole method to its catch.
                                var newType = ReturnColumnType(ReturnMDXDatatype((string) row[ca]));

                                if (cb > 0)
                                {
                                    if (row[ca].ToString() == "")
                                    {
                                        // Writes to the source table, so the DBNull is what
                                        // ImportRow copies later, and it also stays in Table if a
                                        // later step fails.
                                        Table.Rows[cb][ca] = DBNull.Value;
                                    }
                                    else if (lastType != newType)
                                    {
                                        lastType = typeof(string);
                                        break;
                                    }
                                }
                                else
                                {
                                    // An empty first value classifies as "String", so the column's
                                    // starting type comes from that empty text.
                                    lastType = newType;
                                }
                            }
                            else
                            {
                                // With a null marker set, cells equal to NullValueText are cleared
                                // before any type test. In this branch a type change ends the scan
                                // and keeps the type of the value that differed. If row 0 holds
                                // the marker, lastType stays string and row 1 is compared against
                                // string.
                                var row = Table.Rows[cb];

                                if ((string) row[ca] == CurrentReport.NullValueText)
                                {
                                    // Marker cells are skipped for typing, so they never decide
                                    // the column type.
                                    row[ca] = null;
                                }
                                else
                                {
                                    var newType = ReturnColumnType(ReturnMDXDatatype((string) row[ca]));

                                    if (cb > 0)
                                    {
                                        if (row[ca].ToString() == "")
                                        {
                                            Table.Rows[cb][ca] = DBNull.Value;
                                        }
                                        else if (lastType != newType)
                                        {
                                            lastType = newType;
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        lastType = newType;
                                    }
                                }
                            }
                        }

                        // Types are added in column order, so columns[c] below pairs each column
                        // name with the type found for it.
                        columns.Add(lastType);
                    }
                }

                for (var c = 0; c <= Table.Columns.Count - 1; c++)
                {
                    // The new table keeps the original column names and their order, with only the
                    // types changed.
                    newTable.Columns.Add(Table.Columns[c].ColumnName, columns[c]);
                }

                for (var r = 0; r <= Table.Rows.Count - 1; r++)
                {
                    newTable.ImportRow(Table.Rows[r]);
                }
            }
            catch (Exception ex)
            {
                // Returns the input table unchanged in shape, including any DBNull replacements
                // made before the failure.
                return Table;
            }

            return newTable;
        }

        /// <summary>
        /// Writes rows for a column subtree under one leaf row group. Each column group with
        /// children appends its Group value and column ordinal to Value and ColLocation, then
        /// recurses. These lists are shared with the caller and only grow, so a deeper leaf also
        /// receives values appended along earlier branches. When two entries share an ordinal, the
        /// later entry overwrites the earlier one. Each leaf column group writes RowGroupCount
        /// rows.
        /// </summary>
        private DataTable AddRowsForGroupsSub(DataTable Table, List<ColGroup> ColGroups, List<RowGroup> RowGroups,
            List<string> Value, List<int> ColLocation, List<string> RowValue, List<int> RowColLocation,
            int RowGroupCount, string RowGroup, int RowGroupCol, CellData[] Values, int CellColCount)
        {
            var lstColCaptions = new List<string>();

            for (var x = 0; x <= ColGroups.Count - 1; x++)
            {
                if (ColGroups[x].ColValues.Count > 0)
                {
                    Value.Add(ColGroups[x].Group);
                    ColLocation.Add(Table.Columns[ColGroups[x].Name].Ordinal);
                    AddRowsForGroupsSub(Table, ColGroups[x].ColValues, RowGroups, Value, ColLocation, RowValue,
                        RowColLocation, RowGroupCount, RowGroup, RowGroupCol, Values, CellColCount);
                }
                else
                {
                    // One row per row level, with RowValue[y] written to column RowColLocation[y].
                    // AddRowsForGroups calls this with a count of 1, so only the first entry of
                    // each row list is read.
                    for (var y = 0; y <= RowGroupCount - 1; y++)
                    {
                        var newRow = Table.NewRow();
                        var Col = Table.Columns[ColGroups[x].Name].Ordinal;

                        for (var z = 0; z <= ColLocation.Count - 1; z++)
                        {
                            newRow[ColLocation[z]] = Value[z];
                        }

                        newRow[RowColLocation[y]] = RowValue[y];
                        newRow[RowGroupCol] = RowGroup;

                        // lstColCaptions holds the captions already written at this level. A
                        // repeated caption is written as DisplayName instead, so only the first
                        // occurrence shows the caption.
                        if (lstColCaptions.Contains(ColGroups[x].Caption))
                        {
                            newRow[Col] = ColGroups[x].DisplayName;
                            lstColCaptions.Add(ColGroups[x].Caption);
                        }
                        else
                        {
                            newRow[Col] = ColGroups[x].Caption;
                            lstColCaptions.Add(ColGroups[x].Caption);
                        }

                        // Fills the last CellColCount columns of the table left to right. With 7
                        // columns and 3 measures, ColForCount goes 3, 2, 1 and the targets are
                        // columns 4, 5 and 6. An empty ValueLogical counts as 0. Other text goes
                        // through Convert.ToDecimal, which uses the current culture and throws if
                        // the text does not parse.
                        var ColForCount = CellColCount;

                        for (var c = 0; c <= CellColCount - 1; c++)
                        {
                            decimal val;
                            val = 0;

                            if (Values[Cell].ValueLogical != "")
                            {
                                val = Convert.ToDecimal(Values[Cell].ValueLogical);
                            }

                            newRow[Table.Columns.Count - ColForCount] = val;
                            ColForCount = ColForCount - 1;
                            // Advances the shared cursor, so nested calls and later siblings
                            // continue from the next unread cell.
                            Cell = Cell + 1;
                        }

                        Table.Rows.Add(newRow);
                    }
                }
            }

            return Table;
        }

        /// <summary>
        /// Writes rows for a column subtree under a path of row labels. Column groups with children
        /// append their caption, or their DisplayName if that caption was already seen at this
        /// level, plus their ordinal to Value and ColLocation, then recurse; these lists only grow.
        /// Each leaf writes exactly one row. RowGroupCount, RowGroup and RowGroupCol are only
        /// handed on to the recursive call.
        /// </summary>
        private DataTable AddRowsForGroupsSubRows(DataTable Table, List<ColGroup> ColGroups, List<RowGroup> RowGroups,
            List<string> Value, List<int> ColLocation, List<string> RowValue, List<int> RowColLocation,
            int RowGroupCount, string RowGroup, int RowGroupCol, CellData[] Values, int CellColCount)
        {
            var lstColCaptions = new List<string>();

            for (var a = 0; a <= ColGroups.Count - 1; a++)
            {
                if (ColGroups[a].ColValues.Count > 0)
                {
                    if (lstColCaptions.Contains(ColGroups[a].Caption))
                    {
                        Value.Add(ColGroups[a].DisplayName);
                        lstColCaptions.Add(ColGroups[a].Caption);
                    }
                    else
                    {
                        Value.Add(ColGroups[a].Caption);
                        lstColCaptions.Add(ColGroups[a].Caption);
                    }

                    ColLocation.Add(Table.Columns[ColGroups[a].Name].Ordinal);
                    AddRowsForGroupsSubRows(Table, ColGroups[a].ColValues, RowGroups, Value, ColLocation, RowValue,
                        RowColLocation, RowGroupCount, RowGroup, RowGroupCol, Values, CellColCount);
                }
                else
                {
                    var newRow = Table.NewRow();
                    var Col = Table.Columns[ColGroups[a].Name].Ordinal;

                    // The row path is written first and the column path second, so where both name
                    // the same ordinal, the column value stays.
                    for (var aa = 0; aa <= RowColLocation.Count - 1; aa++)
                    {
                        newRow[RowColLocation[aa]] = RowValue[aa];
                    }

                    for (var bc = 0; bc <= ColLocation.Count - 1; bc++)
                    {
                        newRow[ColLocation[bc]] = Value[bc];
                    }

                    // The leaf's label is deduplicated against the captions already written at
                    // this level, the same way inner groups are.
                    if (lstColCaptions.Contains(ColGroups[a].Caption))
                    {
                        newRow[Col] = ColGroups[a].DisplayName;
                        lstColCaptions.Add(ColGroups[a].Caption);
                    }
                    else
                    {
                        newRow[Col] = ColGroups[a].Caption;
                        lstColCaptions.Add(ColGroups[a].Caption);
                    }

                    // Uses the same measure layout as the other row writers: the last CellColCount
                    // columns, filled from the cursor.
                    var ColForCount = CellColCount;

                    for (var b = 0; b <= CellColCount - 1; b++)
                    {
                        decimal val;
                        val = 0;

                        if (Values[Cell].ValueLogical != "")
                        {
                            val = Convert.ToDecimal(Values[Cell].ValueLogical);
                        }

                        newRow[Table.Columns.Count - ColForCount] = val;
                        ColForCount = ColForCount - 1;
                        Cell = Cell + 1;
                    }

                    Table.Rows.Add(newRow);
                }
            }


            return Table;
        }

        /// <summary>
        /// Walks the children of a top row group when column groups also exist. UpperLevels and
        /// UpperLevelsCol hold the labels and ordinals of the row path so far. Each sibling works
        /// on its own copies, so one branch's entries never reach its siblings, unlike in the
        /// column walkers. At a leaf row group, every column group is expanded under it.
        /// </summary>
        private DataTable AddRowsForGroupsSubRowsAndGroups(DataTable Table, List<ColGroup> ColGroups,
            List<RowGroup> RowGroups, List<string> Value, List<int> ColLocation, CellData[] Values,
            int CellColCount, List<string> UpperLevels, List<int> UpperLevelsCol)
        {
            var lstColCaptions = new List<string>();

            for (var aa = 0; aa <= RowGroups.Count - 1; aa++)
            {
                var rlstUpper = new List<string>();
                var rlstUpperCol = new List<int>();

                // The copies keep the additions made for this branch out of the caller's lists and
                // out of the next sibling's lists.
                for (var bix = 0; bix <= UpperLevels.Count - 1; bix++)
                {
                    rlstUpper.Add(UpperLevels[bix]);
                }

                for (var fg = 0; fg <= UpperLevelsCol.Count - 1; fg++)
                {
                    rlstUpperCol.Add(UpperLevelsCol[fg]);
                }

                // An inner row group extends the path with its label and column, then goes one
                // level deeper with the same column groups.
                if (RowGroups[aa].RowValues.Count > 0)
                {
                    if (lstColCaptions.Contains(RowGroups[aa].Caption))
                    {
                        rlstUpper.Add(RowGroups[aa].DisplayName);
                        lstColCaptions.Add(RowGroups[aa].Caption);
                    }
                    else
                    {
                        rlstUpper.Add(RowGroups[aa].Caption);
                        lstColCaptions.Add(RowGroups[aa].Caption);
                    }

                    rlstUpperCol.Add(Table.Columns[RowGroups[aa].Name].Ordinal);
                    AddRowsForGroupsSubRowsAndGroups(Table, ColGroups, RowGroups[aa].RowValues, Value, ColLocation,
                        Values, CellColCount, rlstUpper, rlstUpperCol);
                }
                else
                {
                    // lstCaps deduplicates column captions under this one leaf row group,
                    // separately from the row captions kept in lstColCaptions.
                    var lstCaps = new List<string>();

                    // Starts as Group, but both branches below replace it with the caption or the
                    // DisplayName.
                    var RowGroup = RowGroups[aa].Group;

                    if (lstColCaptions.Contains(RowGroups[aa].Caption))
                    {
                        rlstUpper.Add(RowGroups[aa].DisplayName);
                        lstColCaptions.Add(RowGroups[aa].Caption);

                        RowGroup = RowGroups[aa].DisplayName;
                    }
                    else
                    {
                        rlstUpper.Add(RowGroups[aa].Caption);
                        lstColCaptions.Add(RowGroups[aa].Caption);

                        RowGroup = RowGroups[aa].Caption;
                    }

                    rlstUpperCol.Add(Table.Columns[RowGroups[aa].Name].Ordinal);

                    // Expands every column group under this leaf row group, in list order, which
                    // is also the order in which cells are consumed.
                    for (var dx = 0; dx <= ColGroups.Count - 1; dx++)
                    {
                        if (ColGroups[dx].ColValues.Count > 0)
                        {
                            // Creates fresh lists for each column subtree; reassigning the
                            // parameters does not change the caller's lists. The row path passed
                            // on includes this leaf, and AddRowsForGroupsSubRows writes all of it
                            // into each row.
                            Value = new List<string>();
                            ColLocation = new List<int>();

                            if (lstCaps.Contains(ColGroups[dx].Caption))
                            {
                                Value.Add(ColGroups[dx].DisplayName);
                                lstCaps.Add(ColGroups[dx].Caption);
                            }
                            else
                            {
                                Value.Add(ColGroups[dx].Caption);
                                lstCaps.Add(ColGroups[dx].Caption);
                            }

                            ColLocation.Add(Table.Columns[ColGroups[dx].Name].Ordinal);
                            AddRowsForGroupsSubRows(Table, ColGroups[dx].ColValues, RowGroups, Value, ColLocation,
                                rlstUpper, rlstUpperCol, UpperLevels.Count, RowGroup,
                                Table.Columns[RowGroups[aa].Name].Ordinal, Values, CellColCount);
                        }
                        else
                        {
                            // A column leaf writes the inherited path, then this leaf's label in
                            // its own column. This gives the same values as the rlstUpper path
                            // used by the other branch.
                            var newRow = Table.NewRow();
                            var Col = Table.Columns[ColGroups[dx].Name].Ordinal;

                            for (var kg = 0; kg <= UpperLevelsCol.Count - 1; kg++)
                            {
                                newRow[UpperLevelsCol[kg]] = UpperLevels[kg];
                            }

                            newRow[Table.Columns[RowGroups[aa].Name].Ordinal] = RowGroup;

                            if (lstCaps.Contains(ColGroups[dx].Caption))
                            {
                                newRow[Col] = ColGroups[dx].DisplayName;
                                lstCaps.Add(ColGroups[dx].Caption);
                            }
                            else
                            {
                                newRow[Col] = ColGroups[dx].Caption;
                                lstCaps.Add(ColGroups[dx].Caption);
                            }

                            var ColForCount = CellColCount;

                            for (var a = 0; a <= CellColCount - 1; a++)
                            {
                                decimal val;
                                val = 0;

                                if (Values[Cell].ValueLogical != "")
                                {
                                    val = Convert.ToDecimal(Values[Cell].ValueLogical);
                                }

                                newRow[Table.Columns.Count - ColForCount] = val;
                                ColForCount = ColForCount - 1;
                                Cell = Cell + 1;
                            }

                            Table.Rows.Add(newRow);
                        }
                    }
                }
            }

            return Table;
        }

        /// <summary>
        /// Column-only counterpart. Inner column groups add their label and ordinal to the growing
        /// Value and ColLocation lists and recurse. Each leaf writes one row containing the path,
        /// its own caption and the next measure cells.
        /// </summary>
        private DataTable AddRowsForGroupsSubColumnsOnly(DataTable Table, List<ColGroup> ColGroups,
            List<RowGroup> RowGroups, List<string> Value, List<int> ColLocation, CellData[] Values, int CellColCount)
        {
            var lstColCaptions = new List<string>();

            for (var x = 0; x <= ColGroups.Count - 1; x++)
            {
                if (ColGroups[x].ColValues.Count > 0)
                {
                    if (lstColCaptions.Contains(ColGroups[x].Caption))
                    {
                        Value.Add(ColGroups[x].DisplayName);
                        lstColCaptions.Add(ColGroups[x].Caption);
                    }
                    else
                    {
                        Value.Add(ColGroups[x].Caption);
                        lstColCaptions.Add(ColGroups[x].Caption);
                    }

                    ColLocation.Add(Table.Columns[ColGroups[x].Name].Ordinal);
                    AddRowsForGroupsSubColumnsOnly(Table, ColGroups[x].ColValues, RowGroups, Value, ColLocation, Values,
                        CellColCount);
                }
                else
                {
                    var newRow = Table.NewRow();
                    var Col = Table.Columns[ColGroups[x].Name].Ordinal;

                    for (var a = 0; a <= ColLocation.Count - 1; a++)
                    {
                        newRow[ColLocation[a]] = Value[a];
                    }

                    // Unlike the inner groups above, the leaf always writes Caption here, even
                    // when the caption repeats.
                    newRow[Col] = ColGroups[x].Caption;
                    var ColForCount = CellColCount;

                    for (var b = 0; b <= CellColCount - 1; b++)
                    {
                        decimal val;
                        val = 0;

                        if (Values[Cell].ValueLogical != "")
                        {
                            val = Convert.ToDecimal(Values[Cell].ValueLogical);
                        }

                        newRow[Table.Columns.Count - ColForCount] = val;
                        ColForCount = ColForCount - 1;
                        Cell = Cell + 1;
                    }

                    Table.Rows.Add(newRow);
                }
            }

            return Table;
        }

        /// <summary>
        /// Row-only counterpart, for the children of a row group. For inner groups, the repeat test
        /// checks the path in Value rather than a per-level list. DisplayName is therefore used
        /// when an ancestor, or an entry left by an earlier sibling, has the same caption. Leaves
        /// use a per-level list, as the other writers do.
        /// </summary>
        private DataTable AddRowsForGroupsSubRowsOnly(DataTable Table, List<ColGroup> ColGroups,
            List<RowGroup> RowGroups, List<string> Value, List<int> ColLocation, CellData[] Values, int CellColCount)
        {
            var lstColCaptions = new List<string>();

            for (var x = 0; x <= RowGroups.Count - 1; x++)
            {
                if (RowGroups[x].RowValues.Count > 0)
                {
                    if (Value.Contains(RowGroups[x].Caption))
                    {
                        Value.Add(RowGroups[x].DisplayName);
                    }
                    else
                    {
                        Value.Add(RowGroups[x].Caption);
                    }

                    // Value and ColLocation only grow across siblings, so rows written later also
                    // carry ordinals appended by earlier branches.
                    ColLocation.Add(Table.Columns[RowGroups[x].Name].Ordinal);
                    AddRowsForGroupsSubRowsOnly(Table, ColGroups, RowGroups[x].RowValues, Value, ColLocation, Values,
                        CellColCount);
                }
                else
                {
                    var newRow = Table.NewRow();
                    var Col = Table.Columns[RowGroups[x].Name].Ordinal;

                    for (var a = 0; a <= ColLocation.Count - 1; a++)
                    {
                        newRow[ColLocation[a]] = Value[a];
                    }

                    if (lstColCaptions.Contains(RowGroups[x].Caption))
                    {
                        newRow[Col] = RowGroups[x].DisplayName;
                        lstColCaptions.Add(RowGroups[x].Caption);
                    }
                    else
                    {
                        newRow[Col] = RowGroups[x].Caption;
                        lstColCaptions.Add(RowGroups[x].Caption);
                    }

                    var ColForCount = CellColCount;

                    for (var b = 0; b <= CellColCount - 1; b++)
                    {
                        decimal val;
                        val = 0;

                        if (Values[Cell].ValueLogical != "")
                        {
                            val = Convert.ToDecimal(Values[Cell].ValueLogical);
                        }

                        newRow[Table.Columns.Count - ColForCount] = val;
                        ColForCount = ColForCount - 1;
                        Cell = Cell + 1;
                    }


                    Table.Rows.Add(newRow);
                }
            }


            return Table;
        }

        /// <summary>
        /// Entry point for the row writers. It picks one of three layouts, row and column groups,
        /// row groups only, or column groups only. For each top group it either writes a leaf row
        /// directly or hands the subtree to the matching helper. Rows are written in tree order,
        /// which is the order in which cells are consumed. With no groups on either axis, no row is
        /// written.
        /// </summary>
        private DataTable AddRowsForGroups(DataTable Table, List<ColGroup> ColGroups, List<RowGroup> RowGroups,
            CellData[] Values, int CellColCount)
        {
            if (RowGroups.Count > 0)
            {
                if (ColGroups.Count > 0)
                {
                    var lstColCaptions = new List<string>();

                    for (var x = 0; x <= RowGroups.Count - 1; x++)
                    {
                        // A top row group with children: AddRowsForGroupsSubRowsAndGroups writes
                        // the rest of the row tree, with the column groups under each leaf,
                        // starting from this group's label and column.
                        if (RowGroups[x].RowValues.Count > 0)
                        {
                            var lstValues = new List<string>();
                            var lstColLocs = new List<int>();

                            var Count = GetGroupCount(Table, RowGroups[x].RowValues, 1);

                            if (lstColCaptions.Contains(RowGroups[x].Caption))
                            {
                                lstValues.Add(RowGroups[x].DisplayName);
                                lstColCaptions.Add(RowGroups[x].Caption);
                            }
                            else
                            {
                                lstValues.Add(RowGroups[x].Caption);
                                lstColCaptions.Add(RowGroups[x].Caption);
                            }

                            lstColLocs.Add(Table.Columns[RowGroups[x].Name].Ordinal);
                            AddRowsForGroupsSubRowsAndGroups(Table, ColGroups, RowGroups[x].RowValues,
                                new List<string>(), new List<int>(), Values, CellColCount, lstValues, lstColLocs);
                        }
                        else
                        {
                            // A leaf top row group: its label goes into its own column in every
                            // row written for it, and lstValue deduplicates the column captions
                            // under it.
                            var lstValue = new List<string>();
                            var lstValues = new List<string>();
                            var lstColLocs = new List<int>();

                            var RowGroup = RowGroups[x].Caption;

                            if (lstColCaptions.Contains(RowGroups[x].Caption))
                            {
                                lstValues.Add(RowGroups[x].DisplayName);
                                RowGroup = RowGroups[x].DisplayName;
                                lstColCaptions.Add(RowGroups[x].Caption);
                            }
                            else
                            {
                                lstValues.Add(RowGroups[x].Caption);
                                RowGroup = RowGroups[x].Caption;
                                lstColCaptions.Add(RowGroups[x].Caption);
                            }

                            lstColLocs.Add(Table.Columns[RowGroups[x].Name].Ordinal);

                            for (var y = 0; y <= ColGroups.Count - 1; y++)
                            {
                                // A count of 1 makes the loop below write one row per leaf column
                                // group, and makes AddRowsForGroupsSub read only the first path
                                // entry.
                                var Count = 1;

                                if (ColGroups[y].ColValues.Count > 0)
                                {
                                    var lstVal = new List<string>();
                                    var lstColLoc = new List<int>();

                                    // In this branch the column path starts with the Group value,
                                    // while the other column walkers start with the caption.
                                    lstVal.Add(ColGroups[y].Group);
                                    lstColLoc.Add(Table.Columns[ColGroups[y].Name].Ordinal);
                                    AddRowsForGroupsSub(Table, ColGroups[y].ColValues, RowGroups, lstVal, lstColLoc,
                                        lstValues, lstColLocs, Count, RowGroup, Table.Columns[RowGroups[x].Name].Ordinal,
                                        Values, CellColCount);
                                }
                                else
                                {
                                    for (var z = 0; z <= Count - 1; z++)
                                    {
                                        var newRow = Table.NewRow();
                                        var colName = ColGroups[y].Name;

                                        // A nameless column group is looked up as the column
                                        // "null", which AddColumnGroups adds for nameless groups.
                                        if (colName == "")
                                        {
                                            colName = "null";
                                        }

                                        var Col = Table.Columns[colName].Ordinal;

                                        if (lstValue.Contains(ColGroups[y].Caption))
                                        {
                                            newRow[Col] = ColGroups[y].DisplayName;
                                            lstValue.Add(ColGroups[y].Caption);
                                        }
                                        else
                                        {
                                            newRow[Col] = ColGroups[y].Caption;
                                            lstValue.Add(ColGroups[y].Caption);
                                        }

                                        // lstValues and lstColLocs each hold one entry here: this
                                        // row group's label and column ordinal.
                                        newRow[lstColLocs[z]] = lstValues[z];
                                        var ColForCount = CellColCount;

                                        for (var a = 0; a <= CellColCount - 1; a++)
                                        {
                                            decimal val;
                                            val = 0;

                                            if (Values[Cell].ValueLogical != "")
                                            {
                                                val = Convert.ToDecimal(Values[Cell].ValueLogical);
                                            }

                                            newRow[Table.Columns.Count - ColForCount] = val;
                                            ColForCount = ColForCount - 1;
                                            Cell = Cell + 1;
                                        }


                                        Table.Rows.Add(newRow);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Row groups without column groups: inner groups go to
                    // AddRowsForGroupsSubRowsOnly, and each leaf becomes one row.
                    var lstColCaptions = new List<string>();

                    for (var x = 0; x <= RowGroups.Count - 1; x++)
                    {
                        if (RowGroups[x].RowValues.Count > 0)
                        {
                            var lstValues = new List<string>();
                            var lstColLocs = new List<int>();

                            if (lstColCaptions.Contains(RowGroups[x].Caption))
                            {
                                lstValues.Add(RowGroups[x].DisplayName);
                                lstColCaptions.Add(RowGroups[x].Caption);
                            }
                            else
                            {
                                lstValues.Add(RowGroups[x].Caption);
                                lstColCaptions.Add(RowGroups[x].Caption);
                            }

                            lstColLocs.Add(Table.Columns[RowGroups[x].Name].Ordinal);
                            AddRowsForGroupsSubRowsOnly(Table, ColGroups, RowGroups[x].RowValues, lstValues,
                                lstColLocs, Values, CellColCount);
                        }
                        else
                        {
                            // A top-level leaf row fills only its own label column and the measure
                            // columns, so all other group columns stay empty.
                            var newRow = Table.NewRow();
                            var Col = Table.Columns[RowGroups[x].Name].Ordinal;

                            if (lstColCaptions.Contains(RowGroups[x].Caption))
                            {
                                newRow[Col] = RowGroups[x].DisplayName;
                                lstColCaptions.Add(RowGroups[x].Caption);
                            }
                            else
                            {
                                newRow[Col] = RowGroups[x].Caption;
                                lstColCaptions.Add(RowGroups[x].Caption);
                            }

                            var ColForCount = CellColCount;

                            for (var b = 0; b <= CellColCount - 1; b++)
                            {
                                decimal val;
                                val = 0;

                                if (Values[Cell].ValueLogical != "")
                                {
                                    val = Convert.ToDecimal(Values[Cell].ValueLogical);
                                }

                                newRow[Table.Columns.Count - ColForCount] = val;
                                ColForCount = ColForCount - 1;
                                Cell = Cell + 1;
                            }

                            Table.Rows.Add(newRow);
                        }
                    }
                }
            }
            else
            {
                // Column groups without row groups. This branch returns on its own, and the final
                // return covers the other two layouts.
                var lstColCaptions = new List<string>();

                for (var x = 0; x <= ColGroups.Count - 1; x++)
                {
                    if (ColGroups[x].ColValues.Count > 0)
                    {
                        var lstValues = new List<string>();
                        var lstColLocs = new List<int>();

                        if (lstColCaptions.Contains(ColGroups[x].Caption))
                        {
                            lstValues.Add(ColGroups[x].DisplayName);
                            lstColCaptions.Add(ColGroups[x].Caption);
                        }
                        else
                        {
                            lstValues.Add(ColGroups[x].Caption);
                            lstColCaptions.Add(ColGroups[x].Caption);
                        }

                        lstColLocs.Add(Table.Columns[ColGroups[x].Name].Ordinal);
                        AddRowsForGroupsSubColumnsOnly(Table, ColGroups[x].ColValues, RowGroups, lstValues,
                            lstColLocs, Values, CellColCount);
                    }
                    else
                    {
                        var newRow = Table.NewRow();
                        var Col = Table.Columns[ColGroups[x].Name].Ordinal;

                        if (lstColCaptions.Contains(ColGroups[x].Caption))
                        {
                            newRow[Col] = ColGroups[x].DisplayName;
                            lstColCaptions.Add(ColGroups[x].Caption);
                        }
                        else
                        {
                            newRow[Col] = ColGroups[x].Caption;
                            lstColCaptions.Add(ColGroups[x].Caption);
                        }

                        var ColForCount = CellColCount;

                        for (var a = 0; a <= CellColCount - 1; a++)
                        {
                            decimal val;
                            val = 0;

                            if (Values[Cell].ValueLogical != "")
                            {
                                val = Convert.ToDecimal(Values[Cell].ValueLogical);
                            }

                            newRow[Table.Columns.Count - ColForCount] = val;
                            ColForCount = ColForCount - 1;
                            Cell = Cell + 1;
                        }

                        Table.Rows.Add(newRow);
                    }
                }

                return Table;
            }

            return Table;
        }

        /// <summary>
        /// Adds a string column for each distinct group name at any depth. Names already present are
        /// skipped, so groups with the same level name share one column; nameless groups are named
        /// "null" and share a column of that name.
        /// </summary>
        private DataTable AddColumnGroups(DataTable Table, List<ColGroup> Groups)
        {
            for (var x = 0; x <= Groups.Count - 1; x++)
            {
                // The rename is stored on the group object itself, so the row writers later find
                // the same "null" column through Name.
                if (Groups[x].Name == "")
                {
                    Groups[x].Name = "null";
                }

                // A name already in the table, whether from another group or another level, is
                // reused rather than added twice.
                if (Table.Columns[Groups[x].Name] == null && Groups[x].Name != "")
                {
                    Table.Columns.Add(Groups[x].Name, typeof(string));
                }

                if (Groups[x].ColValues.Count > 0)
                {
                    Table = AddColumnGroups(Table, Groups[x].ColValues);
                }
            }

            return Table;
        }

        /// <summary>
        /// Adds columns for the row tree the same way AddColumnGroups does for column groups,
        /// except that a nameless group is not renamed and gets no column; its children are still
        /// visited.
        /// </summary>
        private DataTable AddRowGroups(DataTable Table, List<RowGroup> Groups)
        {
            for (var x = 0; x <= Groups.Count - 1; x++)
            {
                if (Table.Columns[Groups[x].Name] == null && Groups[x].Name != "")
                {
                    Table.Columns.Add(Groups[x].Name, typeof(string));
                }

                if (Groups[x].RowValues.Count > 0)
                {
                    Table = AddRowGroups(Table, Groups[x].RowValues);
                }
            }

            return Table;
        }

        /// <summary>
        /// Finds the row group at depth level whose ID matches GroupID. Both IDs are upper-cased,
        /// then "MEMBERINFO_" is removed from the group's ID and "MEMBER_" from the argument, so
        /// "MEMBERINFO_X" matches "member_x". Lists are searched from the end, so the latest match
        /// wins; on a row axis, that is the group the current tuple just created. A negative
        /// CurrentOuterLevel at depth 0 returns null.
        /// </summary>
        private RowGroup ReturnRowGroup(List<RowGroup> Groups, string GroupID, int level, int CurrentOuterLevel = 0)
        {
            if (level > 0)
            {
                // Each deeper level recurses into every child list, last parent first, and returns
                // the first hit.
                for (var x = Groups.Count - 1; x >= 0; x--)
                {
                    var Result = ReturnRowGroup(Groups[x].RowValues, GroupID, level - 1, CurrentOuterLevel);

                    if (Result != null)
                    {
                        return Result;
                    }
                }
            }
            else
            {
                if (CurrentOuterLevel < 0)
                {
                    return null;
                }

                for (var x = Groups.Count - 1; x >= 0; x--)
                {
                    if (Groups[x].ID.ToUpper().Replace("MEMBERINFO_", "") == GroupID.ToUpper().Replace("MEMBER_", ""))
                    {
                        return Groups[x];
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Matches by caption only at depth 0; at deeper levels it searches the children for a
        /// caption match at the target depth.
        /// </summary>
        private RowGroup ReturnRowGroupByCaption(List<RowGroup> Groups, string Group, int level,
            int CurrentOuterLevel = 0)
        {
            if (level > 0)
            {
                for (var x = Groups.Count - 1; x >= 0; x += -1)
                {
                    var Result = ReturnRowGroupByCaption(Groups[x].RowValues, Group, level - 1);

                    if (Result != null)
                    {
                        return Result;
                    }
                }
            }
            else
            {
                // Caption comparison is exact and case-sensitive, and the search runs from the end
                // like the ID lookups.
                for (var x = Groups.Count - 1; x >= 0; x += -1)
                {
                    if (Groups[x].Caption == Group)
                    {
                        return Groups[x];
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Column-tree twin of ReturnRowGroup, with the same prefix-stripping ID match, backward
        /// search and negative-level rule. Column group IDs are the member name followed by the
        /// member ID, so callers pass the parent's name and ID joined the same way.
        /// </summary>
        private ColGroup ReturnGroup(List<ColGroup> Groups, string GroupID, int level, int CurrentOuterLevel = 0)
        {
            if (level > 0)
            {
                for (var x = Groups.Count - 1; x >= 0; x--)
                {
                    var Result = ReturnGroup(Groups[x].ColValues, GroupID, level - 1, CurrentOuterLevel);

                    if (Result != null)
                    {
                        return Result;
                    }
                }
            }
            else
            {
                if (CurrentOuterLevel < 0)
                {
                    return null;
                }

                for (var x = Groups.Count - 1; x >= 0; x--)
                {
                    if (Groups[x].ID.ToUpper().Replace("MEMBERINFO_", "") == GroupID.ToUpper().Replace("MEMBER_", ""))
                    {
                        return Groups[x];
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Checks only the top-level list, using the prefix-stripping ID match plus an exact Index
        /// match. Each row tuple uses its own Index, so a top group from an earlier tuple never
        /// counts as existing. As a result, each tuple whose last member is not a measure adds its
        /// own top group.
        /// </summary>
        private bool RowGroupExists(List<RowGroup> Groups, string Group, int Index)
        {
            for (var x = 0; x < Groups.Count; x++)
            {
                if (Groups[x].ID.ToUpper().Replace("MEMBERINFO_", "") == Group.ToUpper().Replace("MEMBER_", "") &&
                    Groups[x].Index == Index)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Compares IDs exactly and case-sensitively across the top-level list only. Index plays no
        /// part in the test, so a column member seen again in a later tuple is not added twice.
        /// </summary>
        private bool GroupExists(List<ColGroup> Groups, string Group, int Index)
        {
            for (var x = 0; x < Groups.Count; x++)
            {
                if (Groups[x].ID == Group)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the level name of the member whose ID matches after prefix stripping, or an
        /// empty string, which AddRowGroups skips and AddColumnGroups renames "null".
        /// </summary>
        private string GetGroupName(MemberInfo[] MemberInf, string Value)
        {
            for (var a = 0; a < MemberInf.Length; a++)
            {
                if (MemberInf[a]._ID.ToUpper().Replace("MEMBERINFO_", "") == Value.ToUpper().Replace("MEMBER_", ""))
                {
                    return MemberInf[a].levelName;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Finds a member by its text, trying both spellings of a null member. A name of "null" is
        /// first looked up as "&lt;null&gt;"; if nothing matches, the second pass looks for "null".
        /// A name of "&lt;null&gt;" is likewise also tried as "null". Returns null when neither
        /// spelling matches or the array is empty.
        /// </summary>
        private MemberInfo GetMemberInfo(MemberInfo[] Members, string Name)
        {
            for (var a = 0; a <= Members.Count() - 1; a++)
            {
                if (Name == "null")
                {
                    Name = "<null>";
                }

                if (Members[a].text == Name)
                {
                    return Members[a];
                }
            }


            for (var a = 0; a <= Members.Count() - 1; a++)
            {
                if (Name == "<null>")
                {
                    Name = "null";
                }

                if (Members[a].text == Name)
                {
                    return Members[a];
                }
            }

            return null;
        }

        /// <summary>
        /// Extracts level names from an axis query, upper-cased, without brackets and in query
        /// order. In member-set form, "[A].[B].MEMBERS,[C].[D].MEMBERS" gives B and D. In comma
        /// form, "[A].[B],[C].[D]" also gives B and D. A piece with no dot is skipped, such as the
        /// empty text after the last ".MEMBERS".
        /// </summary>
        private List<string> GetRowGroups(string Query)
        {
            var rows = new List<string>();
            var parts = Query.ToUpper().Split(new[] {".MEMBERS"}, StringSplitOptions.None);

            // The Contains tests run on the original text, so they are case-sensitive. A
            // lower-case ".Members" is not detected, and if the query also has a comma, it is
            // split on commas.
            if (Query.Contains(".MEMBERS") == false && Query.Contains(","))
            {
                parts = Query.ToUpper().Split(',');
            }
            else
            {
                parts = Query.ToUpper().Split(new[] {".MEMBERS"}, StringSplitOptions.None);
            }

            for (var a = 0; a <= parts.Count() - 1; a++)
            {
                var inner = parts[a].Split('.');

                // Only the last dotted part names the level, so "[A].[B]" contributes "B".
                if (inner.Count() > 1)
                {
                    var part = inner[inner.Count() - 1].Replace("[", "");

                    rows.Add(part.Replace("]", ""));
                }
            }

            return rows;
        }

        #region SeeData Methods

        /// <summary>
        /// Appends the Group value of each top-level row group to RowValue and returns the same
        /// list. The entries line up with the ordinals from GetRowGroupsCol.
        /// </summary>
        private List<string> GetRowGroups(DataTable Table, List<RowGroup> RowGroups, List<string> RowValue)
        {
            for (var y = 0; y <= RowGroups.Count - 1; y++)
            {
                if (RowGroups[y].RowValues.Count > 0)
                {
                    RowValue.Add(RowGroups[y].Group);
                }
                else
                {
                    RowValue.Add(RowGroups[y].Group);
                }
            }

            return RowValue;
        }

        /// <summary>
        /// Appends each top-level row group's column ordinal in the same order as GetRowGroups, so
        /// entry i in both lists describes the same group. If a group's Name has no column, the
        /// lookup returns null and the Ordinal access throws.
        /// </summary>
        private List<int> GetRowGroupsCol(DataTable Table, List<RowGroup> RowGroups, List<int> RowColLocation)
        {
            for (var y = 0; y <= RowGroups.Count - 1; y++)
            {
                if (RowGroups[y].RowValues.Count > 0)
                {
                    RowColLocation.Add(Table.Columns[RowGroups[y].Name].Ordinal);
                }
                else
                {
                    RowColLocation.Add(Table.Columns[RowGroups[y].Name].Ordinal);
                }
            }

            return RowColLocation;
        }

        /// <summary>
        /// Returns the number of sibling row groups, or the passed Count when the list is empty.
        /// Three groups give 3; none give Count.
        /// </summary>
        private int GetGroupCount(DataTable Table, List<RowGroup> RowGroups, int Count)
        {
            for (var y = 0; y <= RowGroups.Count - 1; y++)
            {
                if (RowGroups[y].RowValues.Count > 0)
                {
                    Count = RowGroups.Count;
                }
                else
                {
                    Count = RowGroups.Count;
                }
            }

            return Count;
        }

        /// <summary>
        /// True in comma mode, when the query has a comma but no upper-case ".MEMBERS".
        /// PopulateDeepSeeTable then reads level names from a different axis, adds row groups
        /// without a duplicate check, and merges partly empty columns at the end.
        /// </summary>
        private bool CheckRowGroups(string Query)
        {
            var rows = new List<string>();

            if (Query.Contains(".MEMBERS") == false && Query.Contains(","))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Turns a JSON reply into a table of strings. Column names come from the property names of
        /// the first entry under Result.children, and each entry becomes one row whose values are
        /// assigned by position. Any exception yields an empty table, for example unparsable text,
        /// a missing Info or Result, or an entry with more properties than the first.
        /// </summary>
        public DataTable DrillDown(string data, ViewInfo viewInfo)
        {
            try
            {
                JObject json = JsonConvert.DeserializeObject<JObject>(data);

                foreach (JProperty jp in json["Info"].Children<JProperty>())
                {
                    if (jp.Name == "Error")
                    {
                        var test1 = jp.Value.ToString();
                        break;
                    }
                }

                // Each child of this token is one entry, and each property of an entry is one
                // cell.
                var children = json["Result"]["children"];

                var dt = new DataTable();

                // Only the first entry defines the columns; the break ends the loop after it. With
                // no entries, the table has neither columns nor rows.
                foreach (var child in children.Children())
                {
                    foreach (JProperty prop in child.Children<JProperty>())
                    {
                        dt.Columns.Add(prop.Name);
                    }

                    break;
                }

                foreach (var child in children.Children())
                {
                    var dr = dt.NewRow();
                    var i = 0;

                    foreach (JProperty prop in child.Children<JProperty>())
                    {
                        // prop.First is the property's value, written as its JSON text, so a
                        // nested object becomes its JSON string. Values follow the entry's
                        // property order, not the column names.
                        dr[i] = prop.First.ToString();
                        i++;
                    }

                    dt.Rows.Add(dr);
                }

                return dt;
            }
            catch (Exception ex)
            {
            }

            return new DataTable();
        }

        /// <summary>
        /// Returns null when no ID matches; both axis passes take such a member as a group.
        /// </summary>
        private MemberInfo GetMemberInfoByID(MemberInfo[] Members, string ID)
        {
            for (var a = 0; a < Members.Length; a++)
            {
                if (Members[a]._ID.ToUpper().Replace("MEMBERINFO_", "") == ID.ToUpper().Replace("MEMBER_", ""))
                {
                    return Members[a];
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the report table in fixed steps. It collects groups and measures from the axes,
        /// adds group columns and then measure columns, writes rows from the cells, retypes the
        /// columns, and in comma mode folds partly empty columns together. Measure columns must
        /// come last because every row writer fills the final columns, and Cell must be zero before
        /// the writers start.
        /// </summary>
        public DataTable PopulateDeepSeeTable(MDXQueryResult QueryResult, string RawData, ViewInfo viewInfo)
        {
            try
            {
                // Resets the shared cursor so the first row starts at the first cell.
                Cell = 0;

                var tblResults = new DataTable();

                var ItemList = new List<SeeDataItem>();

                var ColGroups = new List<ColGroup>();
                var RowGroups = new List<RowGroup>();

                var lstMeasures = new List<string>();

                var axisInfo = QueryResult.AxesInfo;
                // Reads AxesInfo[2], so AxesInfo needs at least three entries here.
                var CheckRow = CheckRowGroups(axisInfo[2].Text);

                if (QueryResult.AxesInfo != null)
                {
                    List<string> RowGroupValues;

                    // Level names for row groups without member info come from axis 1 in comma
                    // mode and from axis 2 otherwise.
                    if (CheckRow)
                    {
                        RowGroupValues = GetRowGroups(axisInfo[1].Text);
                    }
                    else
                    {
                        RowGroupValues = GetRowGroups(axisInfo[2].Text);
                    }

                    // The first axis in Result.Axes is treated as the column axis and every later
                    // one as a row axis; Axis switches to "Row" after the first pass.
                    var Axis = "Column";

                    foreach (var axis in QueryResult.Result.Axes)
                    {
                        if (Axis == "Column")
                        {
                            // rCount is not advanced on this axis, so every column group gets
                            // Index 0.
                            var rCount = 0;

                            foreach (var tuple in axis.Tuples)
                            {
                                // Members are walked from last to first. The last member becomes a
                                // top-level group, and each earlier member is nested under the one
                                // after it, so members A, B, C give the chain C, then B, then A.
                                for (var a = tuple.Members.Length - 1; a >= 0; a--)
                                {
                                    if (a == tuple.Members.Length - 1)
                                    {
                                        var val = GetMemberInfoByID(tuple.MemberInfo, tuple.Members[a]._ID);

                                        // A member counts as a group when it has no member info,
                                        // as on the row axis, or a level name, or a dimension
                                        // other than "Measures"; anything else is taken as a
                                        // measure name.
                                        if (val == null || string.IsNullOrEmpty(val.levelName) == false)
                                        {
                                            var Mem = tuple.Members[a];
                                            // The key joins name and ID, so two members with the
                                            // same name stay separate when their IDs differ.
                                            var Group = Mem.Name + Mem._ID;

                                            // Top column groups are deduplicated by this key
                                            // across tuples, so tuples that share their last
                                            // member share one top group.
                                            if (GroupExists(ColGroups, Group, rCount) == false)
                                            {
                                                var newGroup = new ColGroup
                                                {
                                                    ID = Mem.Name + Mem._ID,
                                                    Index = rCount,
                                                    DisplayName = Mem.Name,
                                                    Caption = Mem.Name,
                                                    Group = Group,
                                                    ColValues = new List<ColGroup>(),
                                                    MKey = val?.memberKey,
                                                    Name = GetGroupName(tuple.MemberInfo, Mem._ID)
                                                };

                                                ColGroups.Add(newGroup);
                                            }
                                        }
                                        else if (val.dimName != "Measures" && val.dimName != "" &&
                                                 string.IsNullOrEmpty(val.dimName) == false)
                                        {
                                            var Mem = tuple.Members[a];
                                            var Group = Mem.Name + Mem._ID;

                                            if (GroupExists(ColGroups, Group, rCount) == false)
                                            {
                                                var newGroup = new ColGroup
                                                {
                                                    ID = Mem.Name + Mem._ID,
                                                    Index = rCount,
                                                    DisplayName = Mem.Name,
                                                    Caption = Mem.Name,
                                                    Group = Group,
                                                    ColValues = new List<ColGroup>(),
                                                    MKey = val.memberKey,
                                                    Name = GetGroupName(tuple.MemberInfo, Mem._ID)
                                                };

                                                ColGroups.Add(newGroup);
                                            }
                                        }
                                        else
                                        {
                                            // A member whose dimension is Measures, or which has
                                            // no dimension name, only adds its text to the measure
                                            // list, once.
                                            if (lstMeasures.Contains(val.text) == false)
                                            {
                                                lstMeasures.Add(val.text);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        var itemNext = GetMemberInfoByID(tuple.MemberInfo, tuple.Members[a]._ID);

                                        if (itemNext == null || string.IsNullOrEmpty(itemNext.levelName) == false)
                                        {
                                            // OuterLevel is this member's distance from the last
                                            // member. For members A, B, C, member B has OuterLevel
                                            // 1 and its parent C is searched at depth 0; member A
                                            // has OuterLevel 2 and its parent B is searched at
                                            // depth 1.
                                            var OuterLevel = tuple.Members.Length - 1 - a;
                                            var Mem = tuple.Members[a];
                                            var MemNext = tuple.Members[a + 1];
                                            var valNext = GetMemberInfoByID(tuple.MemberInfo, MemNext._ID);
                                            var Group = MemNext.Name + MemNext._ID;


                                            var GroupInfo = ReturnGroup(ColGroups, Group, OuterLevel - 1, ColGroups.Count - 1);

                                            // When no parent matches, this member gets no group
                                            // and the tuple's remaining members are still
                                            // processed.
                                            if (GroupInfo != null)
                                            {
                                                var rGroup = Mem.Name + Mem._ID;
                                                // A child with the same key under this parent is
                                                // reused, so tuples that share their outer members
                                                // share one branch.
                                                var result = ReturnGroup(GroupInfo.ColValues, rGroup, 0,
                                                    GroupInfo.ColValues.Count - 1);
                                                if (result == null)
                                                {
                                                    var newGroup = new ColGroup
                                                    {
                                                        ID = Mem.Name + Mem._ID,
                                                        Index = rCount,
                                                        DisplayName = Mem.Name,
                                                        Caption = Mem.Name,
                                                        Group = rGroup,
                                                        ColValues = new List<ColGroup>(),
                                                        Name = GetGroupName(tuple.MemberInfo, Mem._ID),
                                                        MKey = itemNext?.memberKey
                                                    };

                                                    GroupInfo.ColValues.Add(newGroup);
                                                }
                                            }
                                        }
                                        else if (itemNext.dimName != "Measures" && itemNext.dimName != "" &&
                                                 string.IsNullOrEmpty(itemNext.dimName) == false)
                                        {
                                            // Same nesting as the branch above, for a member that
                                            // has member info and no level name, in a dimension
                                            // other than Measures.
                                            var OuterLevel = tuple.Members.Length - 1 - a;
                                            var Mem = tuple.Members[a];
                                            var MemNext = tuple.Members[a + 1];
                                            var valNext = GetMemberInfoByID(tuple.MemberInfo, MemNext._ID);
                                            var Group = MemNext.Name + MemNext._ID;

                                            var GroupInfo = ReturnGroup(ColGroups, Group, OuterLevel - 1, ColGroups.Count - 1);

                                            if (GroupInfo != null)
                                            {
                                                var rGroup = Mem.Name + Mem._ID;
                                                var result = ReturnGroup(GroupInfo.ColValues, rGroup, 0,
                                                    GroupInfo.ColValues.Count - 1);
                                                if (result == null)
                                                {
                                                    var newGroup = new ColGroup
                                                    {
                                                        ID = Mem.Name + Mem._ID,
                                                        Index = rCount,
                                                        DisplayName = Mem.Name,
                                                        Caption = Mem.Name,
                                                        Group = rGroup,
                                                        ColValues = new List<ColGroup>(),
                                                        Name = GetGroupName(tuple.MemberInfo, Mem._ID),
                                                        MKey = itemNext.memberKey
                                                    };

                                                    GroupInfo.ColValues.Add(newGroup);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (lstMeasures.Contains(itemNext.text) == false)
                                            {
                                                lstMeasures.Add(itemNext.text);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // On row axes, rCount counts tuples and becomes each group's Index.
                            var rCount = 0;

                            foreach (var tuple in axis.Tuples)
                            {
                                for (var a = tuple.Members.Length - 1; a >= 0; a--)
                                {
                                    if (a == tuple.Members.Length - 1)
                                    {
                                        var itemNext = GetMemberInfoByID(tuple.MemberInfo, tuple.Members[a]._ID);

                                        // In comma mode each tuple with member info adds a row
                                        // group for its last member with no existence check, so
                                        // repeats give repeated groups.
                                        if (CheckRow && itemNext != null)
                                        {
                                            // Every field except ID and Index comes from the
                                            // member info text, including Name, which AddRowGroups
                                            // turns into a column name.
                                            var newItem = new RowGroup
                                            {
                                                ID = itemNext._ID,
                                                Index = rCount,
                                                DisplayName = itemNext.text,
                                                Caption = itemNext.text,
                                                Group = itemNext.text,
                                                RowValues = new List<RowGroup>(),
                                                Name = itemNext.text,
                                                MKey = itemNext.text
                                            };

                                            RowGroups.Add(newItem);
                                        }
                                        else if (itemNext == null)
                                        {
                                            // Without member info, the group is named after the
                                            // first level name taken from the axis query, so
                                            // RowGroupValues must not be empty here.
                                            var Mem = tuple.Members[a];

                                            if (RowGroupExists(RowGroups, Mem._ID, rCount) == false)
                                            {
                                                var newItem = new RowGroup
                                                {
                                                    ID = Mem._ID,
                                                    Index = rCount,
                                                    DisplayName = Mem.Name,
                                                    Caption = Mem.Name,
                                                    Group = Mem.Name,
                                                    RowValues = new List<RowGroup>(),
                                                    Name = RowGroupValues[0]
                                                };

                                                RowGroups.Add(newItem);
                                            }
                                        }
                                        else if (string.IsNullOrEmpty(itemNext.levelName) == false)
                                        {
                                            var Mem = tuple.Members[a];
                                            // The key is the member ID, while the stored ID is the
                                            // member-info ID. The prefix-stripping match in
                                            // ReturnRowGroup lets inner members find this group
                                            // through the member ID.
                                            var Group = Mem._ID;

                                            if (RowGroupExists(RowGroups, Group, rCount) == false)
                                            {
                                                var newItem = new RowGroup
                                                {
                                                    ID = itemNext._ID,
                                                    Index = rCount,
                                                    DisplayName = Mem.Name,
                                                    Caption = Mem.Name,
                                                    Group = Group,
                                                    RowValues = new List<RowGroup>(),
                                                    Name = GetGroupName(tuple.MemberInfo, Mem._ID),
                                                    MKey = itemNext.memberKey
                                                };

                                                RowGroups.Add(newItem);
                                            }
                                        }
                                        else if (itemNext.dimName != "Measures" && itemNext.dimName != "" &&
                                                 string.IsNullOrEmpty(itemNext.dimName) == false)
                                        {
                                            var Mem = tuple.Members[a];
                                            var Group = Mem._ID;

                                            if (RowGroupExists(RowGroups, Group, rCount) == false)
                                            {
                                                var newItem = new RowGroup
                                                {
                                                    ID = itemNext._ID,
                                                    Index = rCount,
                                                    DisplayName = Mem.Name,
                                                    Caption = Mem.Name,
                                                    Group = Group,
                                                    RowValues = new List<RowGroup>(),
                                                    Name = GetGroupName(tuple.MemberInfo, Mem._ID),
                                                    MKey = itemNext.memberKey
                                                };

                                                RowGroups.Add(newItem);
                                            }
                                        }
                                        else
                                        {
                                            if (lstMeasures.Contains(itemNext.text) == false)
                                            {
                                                lstMeasures.Add(itemNext.text);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        var itemNext = GetMemberInfoByID(tuple.MemberInfo, tuple.Members[a]._ID);

                                        if (itemNext == null)
                                        {
                                            // The parent is found by ID first, then by caption at
                                            // the same depth. The new group's Name comes from
                                            // RowGroupValues at OuterLevel, so the query must list
                                            // at least as many levels as the tuple is deep.
                                            var OuterLevel = tuple.Members.Length - 1 - a;
                                            var Mem = tuple.Members[a];
                                            var MemNext = tuple.Members[a + 1];

                                            var groupData = ReturnRowGroup(RowGroups, MemNext._ID, OuterLevel - 1) ??
                                                            ReturnRowGroupByCaption(RowGroups, MemNext.Name,
                                                                OuterLevel - 1);

                                            if (groupData != null)
                                            {
                                                var rGroup = Mem.Name;
                                                // This child lookup compares the existing children's
                                                // IDs with the member's name.
                                                var result = ReturnRowGroup(groupData.RowValues, rGroup, 0,
                                                    groupData.RowValues.Count - 1);
                                                if (result == null)
                                                {
                                                    var newGroup = new RowGroup
                                                    {
                                                        ID = Mem._ID,
                                                        Index = rCount,
                                                        DisplayName = Mem.Name,
                                                        Caption = Mem.Name,
                                                        Group = rGroup,
                                                        RowValues = new List<RowGroup>(),
                                                        Name = RowGroupValues[OuterLevel]
                                                    };

                                                    groupData.RowValues.Add(newGroup);
                                                }
                                            }
                                        }
                                        else if (string.IsNullOrEmpty(itemNext.levelName) == false)
                                        {
                                            var OuterLevel = tuple.Members.Length - 1 - a;
                                            var Mem = tuple.Members[a];
                                            var MemNext = tuple.Members[a + 1];
                                            var valNext = GetMemberInfoByID(tuple.MemberInfo, MemNext._ID);
                                            var Group = MemNext._ID;

                                            // Looks up the parent by the next member's ID at depth
                                            // OuterLevel - 1, searching last match first, so it
                                            // finds the group this tuple added one level up.
                                            var GroupInfo = ReturnRowGroup(RowGroups, Group, OuterLevel - 1, RowGroups.Count - 1);

                                            if (GroupInfo != null)
                                            {
                                                var rGroup = Mem._ID;
                                                var result = ReturnRowGroup(GroupInfo.RowValues, rGroup, 0,
                                                    GroupInfo.RowValues.Count - 1);
                                                if (result == null)
                                                {
                                                    var newGroup = new RowGroup
                                                    {
                                                        ID = itemNext._ID,
                                                        Index = rCount,
                                                        DisplayName = Mem.Name,
                                                        Caption = Mem.Name,
                                                        Group = rGroup,
                                                        RowValues = new List<RowGroup>(),
                                                        Name = GetGroupName(tuple.MemberInfo, Mem._ID),
                                                        MKey = itemNext.memberKey
                                                    };

                                                    GroupInfo.RowValues.Add(newGroup);
                                                }
                                            }
                                        }
                                        else if (itemNext.dimName != "Measures" && itemNext.dimName != "" &&
                                                 string.IsNullOrEmpty(itemNext.dimName) == false)
                                        {
                                            var OuterLevel = tuple.Members.Length - 1 - a;
                                            var Mem = tuple.Members[a];
                                            var MemNext = tuple.Members[a + 1];
                                            var valNext = GetMemberInfoByID(tuple.MemberInfo, MemNext._ID);
                                            // In this branch the parent is looked up by text: the
                                            // next member's name, followed by a space and its
                                            // member key when info exists and the key differs. For
                                            // example, name "N" with key "K" gives "N K", which is
                                            // compared against group IDs with the usual prefix
                                            // stripping.
                                            var caption = MemNext.Name;

                                            if (valNext != null && valNext.memberKey != caption)
                                            {
                                                caption = caption + " " + valNext.memberKey;
                                            }

                                            var GroupInfo = ReturnRowGroup(RowGroups, caption, OuterLevel - 1, RowGroups.Count - 1);

                                            if (GroupInfo != null)
                                            {
                                                var rGroup = Mem._ID;
                                                var result = ReturnRowGroup(GroupInfo.RowValues, rGroup, 0,
                                                    GroupInfo.RowValues.Count - 1);
                                                if (result == null)
                                                {
                                                    var newGroup = new RowGroup
                                                    {
                                                        ID = itemNext._ID,
                                                        Index = rCount,
                                                        DisplayName = Mem.Name,
                                                        Caption = Mem.Name,
                                                        Group = rGroup,
                                                        RowValues = new List<RowGroup>(),
                                                        Name = GetGroupName(tuple.MemberInfo, Mem._ID),
                                                        MKey = itemNext.memberKey
                                                    };

                                                    GroupInfo.RowValues.Add(newGroup);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (lstMeasures.Contains(itemNext.text) == false)
                                            {
                                                lstMeasures.Add(itemNext.text);
                                            }
                                        }
                                    }
                                }

                                // Advanced only after all members of a tuple, so every group
                                // created from one tuple shares one Index.
                                rCount = rCount + 1;
                            }
                        }

                        Axis = "Row";
                    }

                    // Group columns are added first, column groups before row groups, so they take
                    // the leading ordinals.
                    tblResults = AddColumnGroups(tblResults, ColGroups);
                    tblResults = AddRowGroups(tblResults, RowGroups);

                    // With no measure on any axis, a single "Count" column is added, so each row
                    // still takes one cell.
                    if (lstMeasures.Count == 0)
                    {
                        lstMeasures.Add("Count");
                    }

                    // Measure columns are added last; the row writers count back from the end of
                    // the table to fill them.
                    for (var y = 0; y <= lstMeasures.Count - 1; y++)
                    {
                        tblResults.Columns.Add(new DataColumn(lstMeasures[y], typeof(decimal)));
                    }

                    tblResults = AddRowsForGroups(tblResults, ColGroups, RowGroups, QueryResult.Result.CellData,
                        lstMeasures.Count);
                    // ConvertTableTypes treats the last lstMeasures.Count columns as measures,
                    // matching the layout built here. It returns the table untyped if conversion
                    // fails.
                    tblResults = ConvertTableTypes(tblResults, lstMeasures.Count, viewInfo);

                    if (CheckRow)
                    {
                        var NewDataTable = new DataTable();
                        var lstRemoved = new List<int>();

                        // Comma mode: collects the ordinal of every column that is empty in at
                        // least one row. DBNull also reads as empty through ToString.
                        foreach (DataRow row in tblResults.Rows)
                        {
                            var iColCount = 0;

                            foreach (var col in row.ItemArray)
                            {
                                if (col.ToString() == "" && lstRemoved.Contains(iColCount) == false)
                                {
                                    lstRemoved.Add(iColCount);
                                }

                                iColCount = iColCount + 1;
                            }
                        }

                        lstRemoved.Sort();

                        // The new table keeps the other columns with their names and types, in
                        // their original order.
                        for (var y = 0; y < tblResults.Columns.Count; y++)
                        {
                            if (lstRemoved.Contains(y) == false)
                            {
                                NewDataTable.Columns.Add(tblResults.Columns[y].ColumnName, tblResults.Columns[y].DataType);
                            }
                        }

                        // Receives the values of the removed columns. Take columns Region, Product
                        // and Sales, where row 1 has Region "X" and no Product and row 2 has
                        // Product "Y" and no Region. Both label columns are removed, and
                        // MergedColumn holds "X" for row 1 and "Y" for row 2.
                        NewDataTable.Columns.Add("MergedColumn");

                        {
                            // An alias of NewDataTable, not a copy, so rows added to NewDataTable
                            // are the rows checked below.
                            var withBlock = NewDataTable;
                            var iColCount = withBlock.Columns["MergedColumn"].Ordinal;

                            foreach (DataRow row in tblResults.Rows)
                            {
                                var newRow = NewDataTable.NewRow();
                                var i = 0;

                                foreach (var col in row.ItemArray)
                                {
                                    if (lstRemoved.Contains(i))
                                    {
                                        // A non-empty value from a removed column fills
                                        // MergedColumn; when a row has several, the rightmost one
                                        // wins.
                                        if (col.ToString() != "")
                                        {
                                            newRow[iColCount] = col;
                                        }
                                    }
                                    else
                                    {
                                        // Kept columns are matched between the two tables by name,
                                        // since their ordinals shift after removal.
                                        newRow[NewDataTable.Columns[tblResults.Columns[i].ColumnName].Ordinal] = col;
                                    }

                                    i = i + 1;
                                }

                                NewDataTable.Rows.Add(newRow);
                            }

                            // MergedColumn is dropped again when no row put a value into it.
                            var ColEmpty = true;

                            foreach (DataRow dataRow in withBlock.Rows)
                            {
                                var newRow = dataRow;

                                if (newRow.ItemArray[iColCount].ToString() != "")
                                {
                                    ColEmpty = false;
                                    break;
                                }
                            }

                            if (ColEmpty == true)
                            {
                                withBlock.Columns.RemoveAt(iColCount);
                            }

                            // In comma mode the merged table is returned in place of tblResults.
                            return NewDataTable;
                        }
                    }
                }

                return tblResults;
            }
            catch (System.Exception ex)
            {
                // Any failure is rethrown to the caller with its original stack trace.
                throw;
            }
        }

        #endregion

        #endregion
    }
}
