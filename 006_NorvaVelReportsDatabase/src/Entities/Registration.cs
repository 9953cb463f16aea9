/*
 * Entity for registration data held in a Data string, with IsRegistered and IsTenant flags and
 * nullable created and updated audit fields.
 */
using System;

namespace NorvaVel.Reports.Database.Entities
{

    public class Registration
    {
        public int Id { get; set; }
        public bool IsRegistered { get; set; }
        public string Data { get; set; }
        public DateTime? CreatedOn { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? UpdatedOn { get; set; }
        public string UpdatedBy { get; set; }
        public bool IsTenant { get; set; }
    }

}
