/*
 * Carries the name, category and description fields used to update a report assignment.
 */
namespace NorvaVel.Reports.Core.Models.API
{
    public class UpdateReportAssignment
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
    }
}
