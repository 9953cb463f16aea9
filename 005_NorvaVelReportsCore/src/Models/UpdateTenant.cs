/*
 * Groups the company id, unique id, master unique id, version, domain text and a tenant flag for a
 * tenant update.
 */
namespace NorvaVel.Reports.Core.Models
{
    public class UpdateTenant
    {
        public string CompanyID { get; set; }
        public string Ver { get; set; }
        public string UniqueID { get; set; }
        public string MasterUniqueID { get; set; }

        public string Domains { get; set; }

        public bool IsTenant { get; set; }
    }
}
