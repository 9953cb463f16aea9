/*
 * Holds email settings for sending over SMTP or Microsoft Graph, and limits string lengths through
 * DataAnnotations attributes. It derives from EncryptionServiceCBC and overrides two protected
 * members to set the purpose and configuration policy that its inherited encryption code works
 * with.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace NorvaVel.Reports.Core.Models
{
    public class EmailProfileViewModel : EncryptionServiceCBC
    {

        public int Id { get; set; }

        public bool IsRegistered { get; set; }

        /// <summary>
        /// MaxLength is checked during validation: for example, a 51-character server name fails
        /// with the message given here.
        /// </summary>
        [MaxLength(50, ErrorMessage = "Host Must be 50 characthers or less")]
        public string SmtpServer { get; set; }
        [Display(Name = "Port", Description = "Port required for SMTP server communication")]
        public string Port { get; set; }
        [MaxLength(50, ErrorMessage = "Name Must be 50 characthers or less")]
        public string SmtpLogin { get; set; }
        [MaxLength(50, ErrorMessage = "Password Must be 50 characthers or less")]
        public string SmtpPassword { get; set; }
        public bool EnableSSL { get; set; }
        [Display(Name = "Whitelist IP", Description = "Allows IP address to send emails")]
        [MaxLength(50, ErrorMessage = "Email from Address Must be 50 characthers or less")]
        public string WhiteList { get; set; }
        public string FromEmail { get; set; }
        /// <summary>
        /// Defaults to Smtp, so a profile built without setting a transport reads as Smtp.
        /// </summary>
        public EmailTransport Transport { get; set; } = EmailTransport.Smtp;
        [MaxLength(100, ErrorMessage = "Tenant ID Must be 100 characters or less")]
        public string? GraphTenantId { get; set; }
        [MaxLength(100, ErrorMessage = "Client ID Must be 100 characters or less")]
        public string? GraphClientId { get; set; }
        [MaxLength(1000, ErrorMessage = "Client Secret Must be 1000 characters or less")]
        public string? GraphClientSecret { get; set; }
        public string ViewMessage { get; set; }
        public string EmailTemplate { get; set; }
        public string PasswordResetEmailTemplate { get; set; }
        public string ForgotUsernameEmailTemplate { get; set; }


        /// <summary>
        /// Supplies EmailProfile, value 5, as the EncryptionPurpose for the inherited encryption
        /// members.
        /// </summary>
        protected override EncryptionPurpose DecodePurpose => EncryptionPurpose.EmailProfile;
        protected override ConfigurationEncryptionPolicy ConfigurationPolicy => ConfigurationEncryptionPolicy.RequireTokenized;

    }
}
