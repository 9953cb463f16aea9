/*
 * Declares two DataTable builders driven by a ViewInfo: one from an MDXQueryResult plus raw string
 * data, and one from a drill-down string.
 */
using System.Data;
using NorvaVel.Reports.Core.Models.MDX;
using NorvaVel.Reports.Core.Models.Views;

namespace NorvaVel.Reports.Core.Interfaces
{
    public interface IMDXService
    {
        DataTable PopulateDeepSeeTable(MDXQueryResult QueryResult, string RawData, ViewInfo viewInfo);
        DataTable DrillDown(string data, ViewInfo viewInfo);
    }
}
