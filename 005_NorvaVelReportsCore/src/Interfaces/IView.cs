/*
 * Declares report view handling. GetView builds a ViewInfo from a report name, with an optional
 * user, connection id, parameter and cached parameters. The other methods turn a ViewInfo into
 * query text, filter and sort statements, or multi-database link statements in three variants: the
 * unprefixed one, MySQL and Oracle. Insert, update and delete each return a string.
 */
using System.Collections;
using System.Collections.Generic;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Views;

namespace NorvaVel.Reports.Core.Interfaces
{
    public interface IView
    {
        ViewInfo GetView(string reportName, string userID = null, bool loadDynamicDefault = false, string ConID = "", Parameter parameterViewModel = null, IEnumerable<Parameter> cached = null);
        string GetQuery(ViewInfo report, string connectionName, bool processQueryOverrides = true);
        ArrayList GetMasterListQueries(string query, ViewInfo viewInfo);
        string GetExpressionFilterStatement(ViewInfo report, string connectionName, bool MDS, bool MDSExp = false);
        string GetClientSideSortStatement(ViewInfo report);
        string InsertView(ViewInfo viewInfo);
        string UpdateView(ViewInfo viewInfo);
        string DeleteView(string reportName);
        string CreateMultiDBLinkStatement(ViewInfo CurrentReport);
        string CreateMySQLMultiDBLinkStatement(ViewInfo CurrentReport);
        string CreateOracleMultiDBLinkStatement(ViewInfo CurrentReport);
        List<string> ReportConnections(ViewInfo report);
    }
}
