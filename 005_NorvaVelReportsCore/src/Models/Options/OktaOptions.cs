/*
 * Okta connection settings: domain, client ID and secret, strings for Admin, RoleAdmin, User,
 * Publisher, Scheduler and Queue, API values, app name, a trusted certificate, an Encrypted flag
 * and a sync timer.
 */
using System.Collections.Generic;

namespace NorvaVel.Reports.Core.Models.Options
{
    public class OktaOptions
    {
        public const string SECTION_NAME = "Okta";
        public string OktaDomain { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string Admin { get; set; }
        public string RoleAdmin { get; set; }
        public string User { get; set; }
        public string Publisher { get; set; }
        public string Scheduler { get; set; }
        public string Queue { get; set; }
        public string API { get; set; }
        public string APIToken { get; set; }
        public string OktaApp { get; set; }
        /// <summary>
        /// A PEM certificate accepted as the Okta domain's own (a local stand-in's self-signed one).
        /// </summary>
        public string TrustedCertificate { get; set; }
        public bool Encrypted { get; set; }
        /// <summary>
        /// Left out of configuration, SyncUsersTimer binds to 0.
        /// </summary>
        public int SyncUsersTimer { get; set; }

    }
}
