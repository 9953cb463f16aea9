/*
 * Declares processing of a DataSet against a live connection, with one ProcessMDS overload per
 * provider: SqlClient, MySql and Oracle. CreateMDBSQLTable exists only for SqlConnection and
 * returns an untyped object.
 */
using System.Data;
using System.Data.SqlClient;
using NorvaVel.Reports.Core.Models.Views;
using MySql.Data.MySqlClient;
using Oracle.ManagedDataAccess.Client;

namespace NorvaVel.Reports.Core.Interfaces
{
    public interface IMDSService
    {
        object CreateMDBSQLTable(DataTable dataTable, string tableName, SqlConnection sqlConnection);
        DataTable ProcessMDS(DataSet dataSet, SqlConnection sqlConnection, ViewInfo viewInfo);
        DataTable ProcessMDS(DataSet dataSet, MySqlConnection sqlConnection, ViewInfo viewInfo);
        DataTable ProcessMDS(DataSet dataSet, OracleConnection oracleConnection, ViewInfo viewInfo);
    }
}
