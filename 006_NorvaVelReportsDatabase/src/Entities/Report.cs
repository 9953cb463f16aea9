/*
 * Entity for a report whose definition is stored as bytes, with name, category, description, a
 * custom-dashboard flag and the view-role rows that refer to it.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace NorvaVel.Reports.Database.Entities
{
    public class Report
    {
        /// <summary>
        /// The key has value generation turned off, so the caller must set ViewId before insert.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public string ViewId { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public string Description { get; set; }
        public byte[] Definition { get; set; }
        public bool IsCustomDashboard { get; set; }
        public ICollection<AspNetViewRoles> AspNetViewRoles { get; set; }
    }
}
