/*
 * Entity for a stored API key: the key value and its name, description and owning user id, allowed
 * hosts, two optional integer settings, and creator and updater audit fields.
 */
using System;

namespace NorvaVel.Reports.Database.Entities
{

    public class APIKeys
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string UserID { get; set; }
        public string Description { get; set; }
        public string Key { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public string AllowedHosts { get; set; }
        /// <summary>
        /// Nullable, so a row may leave PermissionMask and KeyType unset.
        /// </summary>
        public int? PermissionMask { get; set; }
        public int? KeyType { get; set; }
        public string UpdatedBy { get; set; }
        public DateTime? UpdatedOn { get; set; }
    }

}
