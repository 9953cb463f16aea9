/*
 * Entity tying a connection profile id to a role id and a user id as bare values, with no
 * navigation properties.
 */
namespace NorvaVel.Reports.Database.Entities
{

    public class ConnectionProfileRole
    {
        public int Id { get; set; }
        public int ConnectionProfileId { get; set; }
        public string RoleId { get; set; }
        public string UserId { get; set; }
    }

}
