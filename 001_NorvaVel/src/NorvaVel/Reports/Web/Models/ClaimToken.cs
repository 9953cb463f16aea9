namespace NorvaVel.Reports.Web.Models;

/// <summary>
/// What an API user token carries, encrypted: the user, the Okta user, the roles and the time it
/// is valid.
/// </summary>
public class ClaimToken
{
    public string UserId { get; set; }
    public string UserIdOkta { get; set; }
    public string UserName { get; set; }
    public string[] Roles { get; set; }
    public DateTime IssueDate { get; set; }
    public DateTime EndDate { get; set; }
}
