/*
 * Plain model pairing a username and password with query text and table type, name and schema, all
 * strings.
 */
namespace NorvaVel.Reports.Core.Models.DataService
{
    public class StandardParameters
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Query { get; set; }
        public string TableType { get; set; }
        public string TableName { get; set; }
        public string TableSchema { get; set; }
    }
}
