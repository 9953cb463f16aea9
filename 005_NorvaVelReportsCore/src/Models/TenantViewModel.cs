/*
 * View model for one tenant: company id, license key, email domain, registration password, status,
 * registration flags and audit fields.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace NorvaVel.Reports.Core.Models
{
    public class TenantViewModel
    {
        public TenantViewModel()
        {
            Id = 0;
        }

        public int Id { get; set; }               // hidden, auto PK
        public bool IsRegistered { get; set; }

        /// <summary>
        /// The three Required members are checked by data-annotations validation; the other members
        /// may be left empty.
        /// </summary>
        [Required]
        public int CompanyId { get; set; }

        [Required]
        public string LicenseKey { get; set; }

        [Required]
        public string EmailDomain { get; set; }

        public string RegistrationPW { get; set; }

        public string Status { get; set; }

        public DateTime? CreatedOn { get; set; }              //No Display column
        public string CreatedBy { get; set; }                 //No Display column
        public DateTime? UpdatedOn { get; set; }              //No Display column
        public string UpdatedBy { get; set; }                 //No Display column
        public string ViewMessage { get; set; }  //No Display column
        public bool IsTenant { get; set; }
        public string UniqueID { get; set; }
    }
}
