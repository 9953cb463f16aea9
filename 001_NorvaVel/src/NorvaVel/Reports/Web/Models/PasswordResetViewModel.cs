namespace NorvaVel.Reports.Web.Models;

/// <summary>
/// An administrator's password change for a user, with the account's lockout state.
/// </summary>
public class PasswordResetViewModel
{
    public string UserId { get; set; }
    public string Password { get; set; }
    public string RePassword { get; set; }
    public bool ForcePasswordChange { get; set; }
    public bool IsLockedOut { get; set; }
    public DateTimeOffset? LockoutEnd { get; set; }
}
