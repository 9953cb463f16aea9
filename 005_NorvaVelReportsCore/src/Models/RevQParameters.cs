/*
 * Holds a user name, password, organization name and query text as one set of request inputs.
 */
using System.ComponentModel.DataAnnotations;

namespace NorvaVel.Reports.Core.Models
{
    public class RevQParameters
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string OrganizationName { get; set; }
        public string Query { get; set; }
    }
}
