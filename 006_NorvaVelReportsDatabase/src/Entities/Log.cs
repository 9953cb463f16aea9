/*
 * Entity for one log entry: time, application and error type, version, process, memory figures,
 * user, ids of the error, connection profile and view, and message and exception text.
 */
using Microsoft.AspNetCore.Identity;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace NorvaVel.Reports.Database.Entities
{

    public class Log
    {
        public int Id { get; set; }
        public DateTime? TimeStamp { get; set; }
        public string ApplicationType { get; set; }
        public string ErrorType { get; set; }
        public string Version { get; set; }
        public string Process { get; set; }
        public int? MemoryUsage { get; set; }
        public int? AvailableMemory { get; set; }
        /// <summary>
        /// Virtual, so EF Core lazy-loading proxies can override it to load the user on first
        /// access when that feature is turned on.
        /// </summary>
        public virtual IdentityUser User { get; set; }
        public string UserId { get; set; }
        public int? ErrorId { get; set; }
        public int? ConnectionProfileID { get; set; }
        public string ViewId { get; set; }
        public string Message { get; set; }
        public string Exception { get; set; }

        /// <summary>
        /// NotMapped, so neither this nor ScheduleSubject is stored; after a query both stay null
        /// until code fills them in.
        /// </summary>
        [NotMapped]
        public string ConnectionProfileName { get; set; }

        [NotMapped]
        public string ScheduleSubject { get; set; }
    }

}
