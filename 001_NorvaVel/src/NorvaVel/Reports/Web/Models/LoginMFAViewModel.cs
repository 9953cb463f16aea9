namespace NorvaVel.Reports.Web.Models;

/// <summary>
/// Two-factor step of the sign-in: the authenticator key and its URI while enrolling, then the
/// code the user types.
/// </summary>
public class LoginMFAViewModel
{
    public string UserName { get; set; }
    public string Code { get; set; }
    public string ReturnUrl { get; set; }
    public string SharedKey { get; set; }
    public string AuthenticatorUri { get; set; }
    public bool MFAEnabledForUser { get; set; }
}
