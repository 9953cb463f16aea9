/*
 * Entity for a named connection profile whose settings sit in Data; its collections gather the
 * view-role and per-user private rows that point back to it.
 */
using System.Collections.Generic;

namespace NorvaVel.Reports.Database.Entities
{
    public class ConnectionProfile
    {
        /// <summary>
        /// The type name plus Id, which EF Core's convention takes as the primary key.
        /// </summary>
        public int ConnectionProfileId { get; set; }
        public string ProfileName { get; set; }
        public string Data { get; set; }
        public bool IsPrivate { get; set; }
        public ICollection<AspNetViewRoles> AspNetViewRoles { get; set; }
        public ICollection<ConnectionPrivate> ConnectionPrivates { get; set; }
    }

}
