/*
 * Fills in the field lists of a report's tables from a DataSet, matching each DataTable to a
 * report table through ReturnTableByAlias using the DataTable's name as the alias, and adding one
 * Field per row.
 */
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models.Tables;
using System.Collections.Generic;
using System.Data;

namespace NorvaVel.Reports.Services
{
    public partial class ViewService : IView
    {
        private void PopulateTables(Core.Models.Views.ViewInfo Report, DataSet TableInfo)
        {
            for (int i = 0; i <= TableInfo.Tables.Count - 1; i++)
            {
                Table ati = ReturnTableByAlias(Report, TableInfo.Tables[i].TableName);
                // Tables with no match, or that already have a field list, are skipped, so a
                // repeated call never adds the same fields twice.
                if (ati is not null && ati.Fields == null)
                {
                    ati.Fields = new List<Field>();
                    foreach (DataRow dr in TableInfo.Tables[i].Rows)
                    {
                        // Columns are read by position as name, data type index, index flag and
                        // key flag; a DBNull value or text that doesn't parse throws.
                        Field f = new()
                        {
                            FieldName = (string)dr.ItemArray[0],
                            DataTypeIndex = int.Parse(dr.ItemArray[1].ToString()),
                            IsIndex = bool.Parse(dr.ItemArray[2].ToString()),
                            IsKey = bool.Parse(dr.ItemArray[3].ToString())
                        };
                        ati.Fields.Add(f);
                    }
                }
            }
        }
    }
}
