/*
 * Entity linking a report view, an Identity role and a connection profile, with a navigation
 * property for each and an optional integer Expiration.
 */
using Microsoft.AspNetCore.Identity;

namespace NorvaVel.Reports.Database.Entities
{
    public class AspNetViewRoles
    {
        public int Id { get; set; }
        public string ViewId { get; set; }
        public string RoleId { get; set; }
        /// <summary>
        /// A non-nullable int, so each row must point at a connection profile.
        /// </summary>
        public int ConnectionProfileId { get; set; }
        public string ReportType { get; set; }
        public Report Report { get; set; }
        public IdentityRole Role { get; set; }
        public ConnectionProfile ConnectionProfile { get; set; }
        public int? Expiration { get; set; }
    }
}
