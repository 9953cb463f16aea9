/*
 * Holds the configured sign-in method together with lockout, MFA and reset-token settings; the Is
 * properties compare Method against fixed names ignoring case, and because the names differ, at
 * most one of them is true.
 */
using System;
using System.Text.Json.Serialization;

namespace NorvaVel.Reports.Core.Models.Options
{
    public class AuthenticationOptions
    {
        private const string okta = "Okta";
        private const string def = "Default";
        private const string ldap = "Windows";
        private const string OpenID = "OpenID";
        private const string caia = "CAIA";
        private const string oidc = "OIDC";
        public const string SECTION_NAME = "Authentication";
        public string Method { get; set; }
        /// <summary>
        /// Method must be set before any Is property is read, because each one calls Method.Equals
        /// and a null Method throws NullReferenceException.
        /// </summary>
        public bool IsOkta => Method.Equals(okta, StringComparison.InvariantCultureIgnoreCase);
        public bool IsDefault => Method.Equals(def, StringComparison.InvariantCultureIgnoreCase);
        /// <summary>
        /// IsLDAP matches the value Windows, not LDAP, so configuration must say Windows to select
        /// it.
        /// </summary>
        public bool IsLDAP => Method.Equals(ldap, StringComparison.InvariantCultureIgnoreCase);
        public bool IsCAIA => Method.Equals(caia, StringComparison.InvariantCultureIgnoreCase);
        public bool IsOIDC => Method.Equals(oidc, StringComparison.InvariantCultureIgnoreCase);         

        public bool MFAEnabled { get; set; }
        public string MFAAddress { get; set; }
        /// <summary>
        /// These defaults apply only when configuration omits the key: 5 failed attempts, 15 for
        /// LockoutTime and 12 hours for reset tokens.
        /// </summary>
        public int MaxFailedAccessAttempts { get; set; } = 5;
        public int LockoutTime { get; set; } = 15;
        public int PasswordResetTokenLifetimeHours { get; set; } = 12; // How long a password reset token is valid for
     


    }
}
