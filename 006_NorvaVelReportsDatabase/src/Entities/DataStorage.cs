/*
 * Entity recording a stored export: report and file type, creation and last-use times, short URL
 * and hash, and links to report, user, role, view-role row and data container.
 */
using Microsoft.AspNetCore.Identity;
using System;

namespace NorvaVel.Reports.Database.Entities
{
    public class DataStorage
    {
        public string Id { get; set; }
        public string ReportType { get; set; }
        public string ExportFileType { get; set; }
        public DateTime CreationDate { get; set; }
        /// <summary>
        /// The navigation name Report plus Report's key name ViewId, which EF Core's convention
        /// reads as Report's foreign key.
        /// </summary>
        public string ReportViewId { get; set; }
        public Report Report { get; set; }
        public IdentityUser User { get; set; }
        public string UserId { get; set; }
        public IdentityRole Role { get; set; }
        public string RoleId { get; set; }
        public AspNetViewRoles ViewRoles { get; set; }
        /// <summary>
        /// A non-nullable int, so every stored row must reference a view-role row.
        /// </summary>
        public int ViewRolesId { get; set; }
        public DataContainer Data { get; set; }
        public string ShortURL { get; set; }
        public string StampHash { get; set; }
        public DateTime? LastUsed { get; set; }
    }

}
