using System.Data;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models.Views;

namespace NorvaVel.Reports.Services
{
    /// <summary>
    /// Groups a result table client side, as the view's GROUP BY would on the server: one row per
    /// distinct set of group field values, then each summary field's SUM, COUNT, AVG, MIN or MAX
    /// over the group's rows, nulls left out. Summary columns take the view's column name.
    /// </summary>
    public class GroupService : IGroupService
    {
        public DataTable GroupBy(DataTable dataTable, ViewInfo viewInfo)
        {
            var groupColumns = viewInfo.VDMCSGroupedFieldsName.Select(g => FindColumn(dataTable, g.ReturnedName, g.Value)).ToList();
            var summaries = viewInfo.VDMCSSummaryFieldsName ?? new List<VSummary>();
            var summaryColumns = summaries.Select(s => s.Value == "*" ? null : FindColumn(dataTable, s.Value)).ToList();

            var result = new DataTable(dataTable.TableName);
            groupColumns.ForEach(c => result.Columns.Add(c.ColumnName, c.DataType));
            for (int i = 0; i < summaries.Count; i++)
            {
                var function = summaries[i].SelectedFunction.ToUpperInvariant();
                var type = function == "COUNT" ? typeof(int) : function is "MIN" or "MAX" ? summaryColumns[i].DataType : typeof(decimal);
                result.Columns.Add(summaries[i].ColumnName ?? summaries[i].ReturnedName, type);
            }

            var rows = dataTable.Rows.Cast<DataRow>()
                .GroupBy(r => string.Join("\u001f", groupColumns.Select(c => r.IsNull(c) ? "\u0000" : Convert.ToString(r[c]))));
            foreach (var group in rows)
            {
                var values = groupColumns.Select(c => group.First()[c]).ToList();
                for (int i = 0; i < summaries.Count; i++)
                {
                    values.Add(Aggregate(summaries[i].SelectedFunction.ToUpperInvariant(), summaryColumns[i], group.ToList()));
                }

                result.Rows.Add(values.ToArray());
            }

            return result;
        }

        private static object Aggregate(string function, DataColumn column, List<DataRow> rows)
        {
            if (column == null)
            {
                return rows.Count;
            }

            var values = rows.Where(r => !r.IsNull(column)).Select(r => r[column]).ToList();
            if (function == "COUNT")
            {
                return values.Count;
            }

            if (values.Count == 0)
            {
                return DBNull.Value;
            }

            return function switch
            {
                "SUM" => values.Sum(Convert.ToDecimal),
                "AVG" => values.Average(Convert.ToDecimal),
                "MIN" => values.Min(),
                "MAX" => values.Max(),
                _ => throw new NotSupportedException("Summary function " + function + " is not supported.")
            };
        }

        /// <summary>
        /// A field is found by its returned name, its name as written or its name without the table
        /// prefix ("Orders.Region" is the column "Region").
        /// </summary>
        private static DataColumn FindColumn(DataTable dataTable, params string[] names)
        {
            foreach (var name in names.Where(n => !string.IsNullOrEmpty(n)))
            {
                var column = dataTable.Columns[name] ?? dataTable.Columns[name.Substring(name.LastIndexOf('.') + 1).Trim('[', ']', '"', '`')];
                if (column != null)
                {
                    return column;
                }
            }

            throw new ArgumentException("The result has no column for the field " + string.Join(" / ", names) + ".");
        }
    }
}
