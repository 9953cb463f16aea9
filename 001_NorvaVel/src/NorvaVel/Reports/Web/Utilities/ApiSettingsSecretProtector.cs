using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using Microsoft.Extensions.Configuration;

namespace NorvaVel.Reports.Web.Utilities
{
    /// <summary>
    /// Encrypts the Beltalor API key before APISettings are stored, in the form the WebReports
    /// import writes it: key Registration:CompanyID + Registration:LicenseKey, purpose
    /// ConfigurationSecret, context "APISettings|Beltalor_APIKey"; a value not in the version 2
    /// format gets the "wrenc:" prefix.
    /// </summary>
    public static class ApiSettingsSecretProtector
    {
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

            var encrypted = atRestEncryptionService.Encrypt(secret, key, EncryptionPurpose.ConfigurationSecret, "APISettings|Beltalor_APIKey");
            return atRestEncryptionService.IsVersion2(encrypted) ? encrypted : "wrenc:" + encrypted;
        }
    }
}
