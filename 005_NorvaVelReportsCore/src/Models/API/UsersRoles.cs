/*
 * Pairs a user name with a list of role names and a ClearRoles flag.
 */
using System.Collections.Generic;

namespace NorvaVel.Reports.Core.Models.API
{
    public class UsersRoles
    {
        public string UserName { get; set; }
        public bool ClearRoles { get; set; }
        public List<string> Roles { get; set; }
    }
}
