/*
 * Adds computed "expression" columns to a DataTable and tidies the result. ApplyExpressionTo first
 * adds an "@VDMEX."-prefixed column for each expression that matches the detail or summary mode.
 * It then copies every row into an ExpandoObject and inlines references between expressions.
 * Finally, BindExpression compiles each expression with DevExpress criteria and writes its value
 * back into both the expando and the matching table row by index. CleanExpressionTable removes
 * placeholder columns found by matching first-row cell values. CreateToDataTable builds a table
 * from a typed list through reflection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models.Views;
using Microsoft.Extensions.Logging;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Database;
using DevExpress.Data.Filtering;

namespace NorvaVel.Reports.Services;

public class ExpressionService : IExpressionService
{
    private readonly ILogger<ExpressionService> logger;

    public ExpressionService(ILogger<ExpressionService> logger)
    {
        this.logger = logger;
    }

    public DataTable CleanExpressionTable(DataTable dataTable, ViewInfo viewInfo)
    {
        if (dataTable.Rows.Count > 0)
        {
            foreach (Expression express in viewInfo.EmbededExpressions)
            {
                if (express.DetailExpression)
                {
                    DataRow row = dataTable.Rows[0];
                    for (int i = 0; i <= row.ItemArray.Length - 1; i++)
                    {
                        int index = 0;
                        bool found = false;
                        if (row.ItemArray[i].ToString().Replace("@EX", "") == express.Name)
                        {
                            index = i;
                            found = true;
                        }

                        if (found)
                        {
                            dataTable.Columns.RemoveAt(index);
                            dataTable.Columns["@VDMEX." + express.Name].SetOrdinal(index);
                            break;
                        }
                    }
                }
                else
                {
                    DataRow row = dataTable.Rows[0];
                    for (int i = 0; i <= row.ItemArray.Length - 1; i++)
                    {
                        int index = 0;
                        bool found = false;
                        if (row.ItemArray[i].ToString().Replace("@EX", "") == express.Name)
                        {
                            index = i;
                            found = true;
                        }

                        if (found)
                        {
                            dataTable.Columns.RemoveAt(index);
                            break;
                        }
                    }
                }
            }
        }

        return dataTable;
    }

    public DataTable ApplyExpressionTo(DataTable source, IEnumerable<ExpressionModel> expressions, bool detail)
    {
        // Null, empty and expression-less input is returned unchanged.
        if (source == null || source.Rows.Count == 0) return source;
        if (expressions == null || !expressions.Any()) return source;

        // Columns are added before ConvertToDynamics runs, so every expando already carries the
        // new keys (as null) and the compiled criteria can see them as properties.
        foreach (var expression in expressions)
        {
            if (detail && expression.DetailExpression)
            {
                string name = "@VDMEX." + expression.ColumnName;
                // Type.GetType returns null for an unknown type name, which yields an object-typed
                // column.
                source.Columns.Add(name, Type.GetType(expression.DataType) ?? typeof(object));
            }
            else if (!detail && expression.SummaryExpression)
            {
                string name = "@VDMEX." + expression.ColumnName;
                source.Columns.Add(name, Type.GetType(expression.DataType) ?? typeof(object));
            }
        }

        IList<object> dynamicsources = this.ConvertToDynamics(source);
        try
        {
            // Chaining runs over every expression, including ones not bound in this mode, and
            // rewrites their ExpressionString in place on the caller's models.
            foreach (var expression in expressions)
            {
                ResolveChainedExpressions(expression, expressions);
            }

            foreach (ExpressionModel expression in expressions)
            {
                if (detail && expression.DetailExpression)
                {
                    this.BindExpression(source, dynamicsources, expression);
                }
                else if (!detail && expression.SummaryExpression)
                {
                    this.BindExpression(source, dynamicsources, expression);
                }
            }
        }
        catch (Exception ex)
        {
            LoggingExtension.LogApplication(this.logger, ex, "Error : ExpressionService | " + ex.Message, new LogAction { ApplicationType = "WebReports", ErrorType = "Error" });
        }

        return source;
    }

    private static void ResolveChainedExpressions(ExpressionModel expression, IEnumerable<ExpressionModel> expressions)
    {
        string varName = "[@VDMEX." + expression.ColumnName + "]";
        List<ExpressionModel> list = expressions.Where(e => e.ExpressionString.Contains(varName)).ToList();
        if (list != null && list.Any())
        {
            foreach (var item in list)
            {
                string varName2 = "[@VDMEX." + item.ColumnName + "]";
                if (expression.ExpressionString.Contains(varName2))
                {
                    expression.ExpressionString = expression.ExpressionString.Replace(varName2, item.ExpressionString);
                    continue;
                }

                if (item.ExpressionString.Contains(varName))
                {
                    item.ExpressionString = item.ExpressionString.Replace(varName, expression.ExpressionString);
                }
            }
        }
    }

    private void BindExpression(DataTable source, IList<object> dynamicSource, ExpressionModel expression)
    {
        CriteriaOperator criteria = CriteriaOperator.TryParse(expression.ExpressionString);
        dynamic first = dynamicSource.FirstOrDefault();
        // The property set of the first expando defines what the compiled delegate can read; this
        // works because ConvertToDynamics gives every row the same keys.
        Func<object, object> selector = CriteriaCompiler.ToUntypedDelegate(criteria, CriteriaCompilerDescriptor.Get(TypeDescriptor.GetProperties(first)));

        int index = 0;
        foreach (dynamic dynamicValue in dynamicSource)
        {
            string name = "@VDMEX." + expression.ColumnName;

            try
            {
                object value = selector(dynamicValue);
                // DataRow cells take DBNull.Value rather than null for missing values.
                if (value == null)
                {
                    value = DBNull.Value;
                }

                ((IDictionary<string, object>)dynamicValue)[name] = value;
                // Row positions line up because ConvertToDynamics builds the list in source.Rows
                // order.
                source.Rows[index][name] = value;
            }
            catch (Exception ex)
            {
                // A failing row is logged and left as DBNull, and the loop continues with the next
                // row.
                LoggingExtension.LogApplication(this.logger, ex, "Error : ExpressionService | " + ex.Message, new LogAction { ApplicationType = "WebReports", ErrorType = "Error" });
            }

            index += 1;
        }
    }

    /// <summary>
    /// Builds one expando per row, keyed by column name, with DBNull turned into null so criteria
    /// see ordinary nulls; a null or empty table gives an empty list.
    /// </summary>
    public IList<object> ConvertToDynamics(DataTable source)
    {
        List<object> ret = new List<object>();
        if (source != null && source.Rows.Count > 0)
        {
            foreach (DataRow dataRow in source.Rows)
            {
                dynamic ex = new ExpandoObject();
                foreach (DataColumn dataColumn in source.Columns)
                {
                    ((IDictionary<string, object>)ex)[dataColumn.ColumnName] =
                        dataRow[dataColumn.ColumnName] == DBNull.Value ? null : dataRow[dataColumn.ColumnName];
                }

                ret.Add(ex);
            }
        }

        return ret;
    }

    public DataTable CreateToDataTable<T>(IEnumerable<T> list)
    {
        Type type = typeof(T);
        var properties = type.GetProperties();

        DataTable dataTable = new DataTable();
        foreach (PropertyInfo propertyInfo in properties)
        {
            // DataColumn does not accept Nullable<T> types, so a column such as int? is created as
            // int.
            Type underlyingType = Nullable.GetUnderlyingType(propertyInfo.PropertyType);
            Type type2 = propertyInfo.PropertyType;
            if (underlyingType != null)
            {
                type2 = underlyingType;
            }

            dataTable.Columns.Add(new DataColumn(propertyInfo.Name, type2));
        }

        foreach (T item in list)
        {
            object[] array = new object[properties.Length];
            for (int i = 0; i < properties.Length; i++)
            {
                // Values are placed in property order, which matches the column order created
                // above.
                array[i] = properties[i].GetValue(item);
            }

            dataTable.Rows.Add(array);
        }

        return dataTable;
    }
}
