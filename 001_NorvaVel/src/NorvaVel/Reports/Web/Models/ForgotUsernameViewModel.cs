namespace NorvaVel.Reports.Web.Models;

/// <summary>
/// Forgotten user name: the address it is mailed to.
/// </summary>
public class ForgotUsernameViewModel
{
    public string Email { get; set; }
    public bool IsReseted { get; set; }
}
