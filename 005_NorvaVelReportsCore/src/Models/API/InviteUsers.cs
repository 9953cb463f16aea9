/*
 * Holds one email address with lists of role names and connection names.
 */
using System.Collections.Generic;
using System.Security.Principal;

namespace NorvaVel.Reports.Core.Models.API
{
    public class InviteUsers
    {
        public string Email { get; set; }
        public List<string> Roles { get; set; }
        public List<string> Connections { get; set; }
    }
}
