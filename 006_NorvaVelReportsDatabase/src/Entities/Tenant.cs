/*
 * Entity for tenant data keyed by a text Id, with an IsRegistered flag, a Data string and nullable
 * created and updated audit fields.
 */
using System;

namespace NorvaVel.Reports.Database.Entities
{

    public class Tenant
    {
        public string Id { get; set; }
        public bool IsRegistered { get; set; }
        public string Data { get; set; }
        public DateTime? CreatedOn { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? UpdatedOn { get; set; }
        public string UpdatedBy { get; set; }
    }

}
