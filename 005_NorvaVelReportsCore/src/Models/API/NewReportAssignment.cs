/*
 * Describes a new report assignment. Name, category, description, connections, roles and types are
 * each a single string, and Expiration is an integer.
 */
namespace NorvaVel.Reports.Core.Models.API
{
    public class NewReportAssignment
    {
        public string Name
        {
            get; set;
        }
        public string Category
        {
            get; set;
        }
        public string Description
        {
            get; set;
        }
        public string Connections
        {
            get; set;
        }
        public string Roles
        {
            get; set;
        }
        public string Types
        {
            get; set;
        }
        public int Expiration
        {
            get; set;
        }
    }
}
