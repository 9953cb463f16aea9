namespace NorvaVel.Reports.Web.Models;

/// <summary>
/// A user's own password change.
/// </summary>
public class ProfilePasswordViewModel
{
    public string UserId { get; set; }
    public string CurrentPassword { get; set; }
    public string Password { get; set; }
    public string RePassword { get; set; }
}
