/*
 * View models for users: a light one for listing users against roles, and a full one for editing a
 * user with validation rules, role membership, presence status and defined-field selections. Both
 * build a comma-joined role string from the Role array.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace NorvaVel.Reports.Core.Models
{
    public class UserViewModelForRoles
    {
        public string CurrentId { get; set; }
        public string Name { get; set; }
        public string[] Role { get; set; }

        public bool IsActive { get; set; }

        public string Email { get; set; }

       

        /// <summary>
        /// Null when there are no roles; otherwise the names joined by commas with no spaces.
        /// Example: ["Admin","Editor"] gives "Admin,Editor", and a single role gives just that
        /// name.
        /// </summary>
        public string RolesStr
        {
            get
            {
                if (Role == null || !Role.Any()) return null;
                return Role.Aggregate((i, j) => i + "," + j);
            }
        }
        
        public bool IsInRole { get; set; }
       
    }

    public class UserViewModel
    {
        public string CurrentId { get; set; }

        [Required]
        public string Name { get; set; }

        [Required]
        [EmailAddress]
        public string Email { get; set; }

        /// <summary>
        /// Both password fields must be 8 to 30 characters long to pass validation.
        /// </summary>
        [Required]
        [StringLength(30, MinimumLength = 8, ErrorMessage = "Password should have min.8 chars")]
        public string Password { get; set; }

        [Required]
        [StringLength(30, MinimumLength = 8, ErrorMessage = "Password should have min.8 chars")]
        public string RePassword { get; set; }
        public string RoleId { get; set; }

        [Required]
        public string[] Role { get; set; }

        public bool IsActive { get; set; }

        /// <summary>
        /// An alias of IsActive with no storage of its own, so setting either one changes both.
        /// </summary>
        public bool IsEmailActivated
        {
            get { return IsActive; }
            set { IsActive = value; }
        }

        public bool PresenceEnabled { get; set; }

        public bool IsOnline { get; set; }

        /// <summary>
        /// Empty when presence tracking is off, so no status is shown instead of Offline; otherwise
        /// Online or Offline taken from IsOnline.
        /// </summary>
        public string PresenceStatus
        {
            get
            {
                if (!PresenceEnabled)
                    return string.Empty;

                return IsOnline ? "Online" : "Offline";
            }
        }

        public DateTimeOffset? LastActivityUtc { get; set; }

        public DateTimeOffset? PresenceTrackingStartedUtc { get; set; }

        public string RolesStr
        {
            get
            {
                // Follows the same rule as the role-list model: null for a null or empty array.
                if (Role == null || !Role.Any()) return null;
                return Role.Aggregate((i, j) => i + "," + j);
            }
        }
        
        public bool IsInRole { get; set; }

        public string DefineFields { get; set; }
        public int[] SelectedDefineFieldsIds { get; set; }
        public string PublisherRoleId { get; set; }
        public int[] SelectedConnectionProfiles { get; set; }
        public List<Item> NewDefineFieldsIds { get; set; }
        public bool HasPublisherRole { get; set; }
       
    }
}
