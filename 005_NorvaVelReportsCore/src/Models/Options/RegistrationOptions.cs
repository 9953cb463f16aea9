/*
 * Registration section holding a license key and a company ID as strings.
 */
namespace NorvaVel.Reports.Core.Models.Options
{
    public class RegistrationOptions
    {
        public const string SECTION_NAME = "Registration";
        public string LicenseKey { get; set; }
        public string CompanyID { get; set; }
    }
}
