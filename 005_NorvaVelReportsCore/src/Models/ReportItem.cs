/*
 * Holds one report entry, with single and array forms of name, connection, type and role. Also
 * defines ReportManagement, a summary row with two integer usage fields.
 */
using System.Collections.Generic;


namespace NorvaVel.Reports.Core.Models
{
    public class ReportItem
    {
        /// <summary>
        /// Sets UrlAPIcall only when an assignment id is given. This constructor leaves Names,
        /// Connections, Roles and Types unset, so they are null.
        /// </summary>
        public ReportItem(string assignmentId)
        {
            if (!string.IsNullOrEmpty(assignmentId))
            {
                UrlAPIcall = true;
                AssignmentId = assignmentId;
            }
        }

        /// <summary>
        /// These are get-only, so only the assignment-id constructor can set them; otherwise they
        /// are false and null.
        /// </summary>
        public bool UrlAPIcall { get; }
        public string AssignmentId { get; }

        /// <summary>
        /// Starts the four array properties as empty arrays, so callers can read Length or
        /// enumerate them without a null check.
        /// </summary>
        public ReportItem()
        {
            this.Names = new List<string>().ToArray();
            this.Connections = new List<string>().ToArray();
            this.Roles = new List<string>().ToArray();
            this.Types = new List<string>().ToArray();
        }
        public string Id { get; set; }
        public string Name { get; set; }
        public string[] Names { get; set; }
        public string ViewId { get; set; }

        public string ConnectionName { get; set; }
        public string ConnectionId { get; set; }
        public bool IsConnectionPrivate { get; set; }

        public string[] Connections { get; set; }

        public string Type { get; set; }
        public string[] Types { get; set; }
        public string Role { get; set; }
        public string RoleId { get; set; }
        public string[] Roles { get; set; }
        public string Queue { get; set; }
        public int? Expiration { get; set; }
        public string UserId { get; set; }
        public string Category { get; set; }
        public string Description { get; set; }
        public bool IsIFrame { get; set; }
        public string PageTitle { get; set; }
    }

    public class ReportManagement
    {
        public string ViewId { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public string Description { get; set; }
        public int UseInStorages { get; set; }
        public int UseInAssignments { get; set; }
    }
}
