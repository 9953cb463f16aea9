namespace NorvaVel.Reports.Web.Models;

/// <summary>
/// Account activation from an invitation link: Hash is the protected user id, Token and Token2
/// the tokens the link carries.
/// </summary>
public class ActivationViewModel
{
    public string Hash { get; set; }
    public string Token { get; set; }
    public string Token2 { get; set; }
    public string Password { get; set; }
    public string RePassword { get; set; }
    public bool IsReseted { get; set; }
}
