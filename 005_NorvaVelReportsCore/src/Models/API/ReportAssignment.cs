/*
 * Represents one report assignment with every field held as a string, including Id: its name, view
 * id, connection name, role, category, description and type.
 */
namespace NorvaVel.Reports.Core.Models.API
{
    public class ReportAssignment
    {
        public string Id
        {
            get; set;
        }
        public string Name
        {
            get; set;
        }
        public string ViewId
        {
            get; set;
        }
        public string ConnectionName
        {
            get; set;
        }
        public string Role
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
        public string Type
        {
            get; set;
        }
    }
}
