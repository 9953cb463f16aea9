/*
 * Carries the credentials posted at sign-in; data annotations make both of them required and
 * supply the messages shown when either is missing.
 */
using System.ComponentModel.DataAnnotations;

namespace NorvaVel.Reports.Web.Models;

/// <summary>
/// Sign-in form and API login body.
/// </summary>
public class LoginViewModel
{
    /// <summary>
    /// A null, empty or whitespace-only name fails validation with this message, since Required
    /// does not allow empty strings by default.
    /// </summary>
    [Required(ErrorMessage = "Enter user name")]
    public string UserName { get; set; }
    [Required(ErrorMessage = "Enter password")]
    public string Password { get; set; }
    public bool Persistent { get; set; }
    public string ReturnUrl { get; set; }
}
