/*
 * Serializable parameter set carrying query text plus table type, name and schema and a connection
 * name, all as unvalidated strings.
 */
using System;

namespace NorvaVel.Reports.Core.Models.DataService
{
    [Serializable]
    public class Parameter
    {
        public string Query { get; set; }
        public string TableType { get; set; }
        public string TableName { get; set; }
        public string TableSchema { get; set; }
        public string ConnectionName { get; set; }
    }
}
