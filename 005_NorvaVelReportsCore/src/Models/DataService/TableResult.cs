using System;
using System.Text.Json.Serialization;
using Newtonsoft.Json;


namespace NorvaVel.Reports.Core.Models.DataService
{
    /// <summary>
    /// Public-facing table result model for API responses and client serialization.
    /// Contains the query results as a serialized string with simple schema information.
    /// </summary>
    [Serializable]
    public class TableResult
    {
        /// <summary>
        /// Error message if the operation failed, otherwise null
        /// </summary>
        public string Message { get; set; }
        
        /// <summary>
        /// Type of database connection used (e.g., "SQLServer", "Oracle", "InterSystems")
        /// </summary>
        public string ConnectionType { get; set; }
        
        /// <summary>
        /// Query results as a serialized string representation
        /// </summary>
        public string Result { get; set; }
        
        /// <summary>
        /// Optional table schema information
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        [System.Text.Json.Serialization.JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public TableResultSchema Schema { get; set; }
    }

}
