/*
 * Declares query execution and schema inspection against a named connection profile. The SendQuery
 * overloads differ in what they carry: an optional SelectPlatform, a ViewInfo, an existing
 * DataTable, or a TableResult returned in place of a DataTable. The ViewInfo-free form adds
 * redaction, a message and a throwOnError switch that defaults to false.
 * GetProfileConnectionString returns DevExpress connection parameters rather than a string.
 */
using System.Data;
using NorvaVel.Reports.Core.Models.Connections;
using NorvaVel.Reports.Core.Models.DataService;
using DevExpress.DataAccess.ConnectionParameters;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Views;

namespace NorvaVel.Reports.Core.Interfaces;

public interface IQueryService
{
    /// <summary>
    /// Takes a numeric connection id and a view id, unlike the name-based calls below.
    /// </summary>
    DataTable ReplaceNumericNulls(DataTable dataTable, int conID, string viewID);
    DataTable SendQuery(SelectPlatform selectPlatform, string connectionName, string query, ViewInfo viewInfo, DataTable dataTable, string userID = null);
    DataTable SendQuery(string connectionName, string query, ViewInfo viewInfo, string userID = null);
    /// <summary>
    /// Returns a DataSet and takes a splitter string alongside the query.
    /// </summary>
    DataSet DatasentSendQuery(string connectionName, string query, ViewInfo viewInfo, string splitter, string userID = null);
    DataTable SendQuery(SelectPlatform selectPlatform, string connectionName, string query, ViewInfo viewInfoe, string userID = null);
    DataTable SendQuery(string connectionName, string query, ViewInfo viewInfo, DataTable dataTable, string userID = null);
    DataTable SendQuery(string connectionName, string query, bool redactQuery = false, string userID = null, string optionalMessage = null, bool throwOnError = false);
    TableResult SendQuery(TableResult tableResult, string connectionName, string query, bool redactQuery = false, string userID = null);
    DataTable GetSchema(string connectionName, string schemaType);
    DataTable GetSchemaColumns(string connectionName, string schemaType, string schema, string table);
    DataTable GetDataSourceInformation(string connectionName);
    string CheckConnection(string connectionName);
    DataConnectionParametersBase GetProfileConnectionString(string connectionName);
}
