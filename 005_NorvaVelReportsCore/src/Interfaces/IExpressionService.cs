/*
 * Declares DataTable post-processing: applying ExpressionModel lists with a detail flag defaulting
 * to true, cleaning against a ViewInfo, and converting between tables and object lists.
 */
using System.Data;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Views;

namespace NorvaVel.Reports.Core.Interfaces
{
    public interface IExpressionService
    {
        DataTable ApplyExpressionTo(DataTable source, IEnumerable<ExpressionModel> expressions, bool detail = true);
        DataTable CleanExpressionTable(DataTable dataTable, ViewInfo viewInfo);
        IList<object> ConvertToDynamics(DataTable source);
        DataTable CreateToDataTable<T>(IEnumerable<T> list);
    }
}
