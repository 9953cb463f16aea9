/*
 * Holds a company id and unique id, a version, the last activity time and a user count.
 */
using System;

namespace NorvaVel.Reports.Core.Models
{
    public class WRInfo
    {
        public string CompanyID { get; set; }
        public string UniqueID { get; set; }
        public string Ver { get; set; }
        public DateTime LastActivityDate { get; set; }
        public int Users { get; set; }
    }
}
