/*
 * Builds pass strings from a company id, a unique id and a key taken from configuration. The
 * identity comes from the authorization cache when it holds a completed report identity, and
 * otherwise from the registration service. The key is either the registration key or the legacy
 * key, which adds a further configuration value after it.
 */
using NorvaVel.Reports.Core.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace NorvaVel.Reports.Services
{
    public class PasswordService : IPasswordService
    {
        private readonly IConfiguration configuration;
        private readonly IRegistrationService registration;
        private readonly IRegistrationAuthorizationCache authorizationCache;
        private readonly ILogger<PasswordService> logger;

        private readonly string registrationKey;
        private readonly string legacyRegistrationKey;

        public PasswordService(IConfiguration configuration, IRegistrationService registration, IRegistrationAuthorizationCache authorizationCache, ILogger<PasswordService> logger)
        {
            this.logger = logger;
            this.configuration = configuration;
            this.registration = registration;
            this.authorizationCache = authorizationCache;

            // Both keys are built once, in the constructor. A missing configuration value adds
            // nothing, because concatenating a null string gives an empty string.
            registrationKey = configuration.GetSection("Registration").GetSection("CompanyID").Value
                + configuration.GetSection("Registration").GetSection("LicenseKey").Value;

            legacyRegistrationKey = registrationKey + configuration.GetSection("WRXValue").Value;
        }

        public string CreatePass()
        {
            return CreatePass(registrationKey);
        }

        public string CreateLegacyPass()
        {
            return CreatePass(legacyRegistrationKey);
        }

        private string CreatePass(string key)
        {
            // A completed cached identity is used in preference to calling the registration
            // service.
            if (authorizationCache.TryGetCompletedReportIdentity(out var cachedCompanyId, out var cachedUniqueId))
            {
                return cachedCompanyId.ToString() + cachedUniqueId + key;
            }

            var reg = registration.GetRegistration();
            // For company id 42, unique id "U1" and key "K", the pass is "42U1K".
            return reg.CompanyId.ToString() + reg.UniqueID + key;
        }
    }
}
