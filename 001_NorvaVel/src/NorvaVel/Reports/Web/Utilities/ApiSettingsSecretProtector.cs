using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using Microsoft.Extensions.Configuration;

namespace NorvaVel.Reports.Web.Utilities
{
    /// <summary>
    /// Encrypts the Beltalor API key before APISettings are stored, in the form the WebReports
    /// import writes it: key Registration:CompanyID + Registration:LicenseKey, purpose
    /// ConfigurationSecret, context "APISettings|Beltalor_APIKey"; a value not in the version 2
    /// format gets the "wrenc:" prefix. Unprotect gives the key back as it was typed.
    /// </summary>
    public static class ApiSettingsSecretProtector
    {
        public const string Context = "APISettings|Beltalor_APIKey";

        /// <summary>
        /// A blank secret is returned as it is; null when the registration settings give no key.
        /// </summary>
        public static string Protect(string secret, IConfiguration configuration, IAtRestEncryptionService atRestEncryptionService)
        {
            if (string.IsNullOrWhiteSpace(secret))
                return secret;

            var key = configuration["Registration:CompanyID"] + configuration["Registration:LicenseKey"];
            if (string.IsNullOrEmpty(key))
                return null;

            var encrypted = atRestEncryptionService.Encrypt(secret, key, EncryptionPurpose.ConfigurationSecret, Context);
            return atRestEncryptionService.IsVersion2(encrypted) ? encrypted : "wrenc:" + encrypted;
        }

        /// <summary>The key that Protect stored, decrypted; a value that does not decrypt is returned as it is.</summary>
        public static string Unprotect(string stored, IConfiguration configuration, IAtRestEncryptionService atRestEncryptionService)
        {
            var secret = atRestEncryptionService.Decrypt(stored, configuration["Registration:CompanyID"] + configuration["Registration:LicenseKey"], EncryptionPurpose.ConfigurationSecret, Context);
            return secret.Succeeded ? secret.Plaintext : stored;
        }
    }
}
