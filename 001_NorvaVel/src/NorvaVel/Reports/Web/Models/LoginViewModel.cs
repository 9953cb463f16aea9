namespace NorvaVel.Reports.Web.Models;

/// <summary>
/// Sign-in form and API login body.
/// </summary>
public class LoginViewModel
{
    public string UserName { get; set; }
    public string Password { get; set; }
    public bool Persistent { get; set; }
    public string ReturnUrl { get; set; }
}
