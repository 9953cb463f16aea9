using System.ComponentModel.DataAnnotations;

namespace NorvaVel.Reports.Web.Models;

/// <summary>
/// Forgotten user name: the address it is mailed to.
/// </summary>
public class ForgotUsernameViewModel
{
    [Required(ErrorMessage = "Enter E-mail used for user account")]
    public string Email { get; set; }
    public bool IsReseted { get; set; }
}
