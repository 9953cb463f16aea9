/*
 * Form data for editing a user: name, id, email, roles, define-field selections and connection
 * profiles. Email is the only validated field; it is required and must look like an email address.
 */
using NorvaVel.Reports.Core.Models;
using System.ComponentModel.DataAnnotations;

namespace NorvaVel.Reports.Web.Models;

public class UserUpdateViewModel
{
    public string Name { get; set; }
    public string UserId { get; set; }
    [Required]
    [EmailAddress]
    public string Email { get; set; }
    public string[] Roles { get; set; }
    public string DefineFields { get; set; }
    public int[]? SelectedDefineFieldsIds { get; set; }
    public List<Item>? NewDefineFieldsIds { get; set; } = null;
    public int[]? SelectedConnectionProfiles { get; set; }
    public bool HasPublisherRole { get; set; }
    /// <summary>
    /// Both selection properties start as null rather than empty, so when the form posts no
    /// selection they stay null.
    /// </summary>
    public UserUpdateViewModel()
    {
        SelectedDefineFieldsIds = null;
        NewDefineFieldsIds = null;
    }
}
