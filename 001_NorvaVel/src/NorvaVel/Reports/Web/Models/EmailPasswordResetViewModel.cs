namespace NorvaVel.Reports.Web.Models;

/// <summary>
/// Password reset by mail: first the address, then the new password from the mailed link (Hash is
/// the protected user id, Token the reset token).
/// </summary>
public class EmailPasswordResetViewModel
{
    public string Email { get; set; }
    public string Hash { get; set; }
    public string Token { get; set; }
    public string Password { get; set; }
    public string RePassword { get; set; }
    public bool IsReseted { get; set; }
}
