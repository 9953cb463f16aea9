/*
 * Entity pairing a connection profile with an Identity user and a per-user Data string;
 * ConnectionProfile.ConnectionPrivates is the other side of this link.
 */
using Microsoft.AspNetCore.Identity;

namespace NorvaVel.Reports.Database.Entities
{
    public class ConnectionPrivate
    {
        public int Id { get; set; }
        public int ConnectionProfileId { get; set; }
        public string UserId { get; set; }
        public string Data { get; set; }
        public ConnectionProfile ConnectionProfile { get; set; }
        public IdentityUser User { get; set; }
    }

}
