/*
 * Loads the registration state from the database into a snapshot that readers use without locking.
 * RefreshAsync opens its own service scope, decrypts the main registration row and each tenant
 * row, builds a fresh State and publishes it with one volatile write. Every getter reads that
 * reference once, so a caller never mixes two refreshes. Until the first refresh finishes,
 * IsInitialized is false and every check answers no.
 */
using System.Globalization;
using System.Net.Mail;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Options;
using NorvaVel.Reports.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace NorvaVel.Reports.Services
{
    /// <summary>
    /// The registration state, read from the Registrations rows as RegistrationService and
    /// RegistrationTenantsService store them. IsActive holds only while the main registration's
    /// stored status is Active and, for an offline registration, its offline key's date has not
    /// passed; a row that does not decrypt counts as no registration.
    /// </summary>
    public class RegistrationAuthorizationCache : IRegistrationAuthorizationCache
    {
        /// <summary>
        /// RefreshAsync opens one scope per call and resolves the database context and encryption
        /// services from it, so none of them outlive a refresh.
        /// </summary>
        private readonly IServiceScopeFactory scopeFactory;
        private readonly IConfiguration configuration;
        private readonly string registrationKey;
        /// <summary>
        /// Replaced whole by RefreshAsync and read through Volatile; it is null until the first
        /// refresh completes.
        /// </summary>
        private State state;

        public RegistrationAuthorizationCache(IServiceScopeFactory scopeFactory, IConfiguration configuration, IOptions<RegistrationOptions> registrationOptions)
        {
            this.scopeFactory = scopeFactory;
            this.configuration = configuration;
            // The licence key followed by the company id is the key every registration row is
            // decrypted with.
            registrationKey = registrationOptions.Value.LicenseKey + registrationOptions.Value.CompanyID;
        }

        public bool IsInitialized => Volatile.Read(ref state) != null;

        /// <summary>
        /// False both before any refresh has completed and for an inactive registration.
        /// </summary>
        public bool IsActive => Volatile.Read(ref state)?.IsActive == true;

        /// <summary>
        /// The tenant rule of RegistrationTenantsService.CheckIfEmailDomainIsValid: the address's
        /// host is part of the domain list of a registered, Active tenant.
        /// </summary>
        public bool IsEmailDomainValid(string emailAddress)
        {
            var current = Volatile.Read(ref state);
            // string.Contains is an ordinal, case-sensitive substring test on each stored domain
            // list, so host "b.test" matches a list "a.test,sub.b.test" wherever the text appears
            // in it.
            return current != null && MailAddress.TryCreate(emailAddress, out var address) && !string.IsNullOrEmpty(address.Host)
                && current.ActiveTenantDomains.Any(domains => domains.Contains(address.Host));
        }

        public bool TryGetCompletedReportIdentity(out int companyId, out string uniqueId)
        {
            var current = Volatile.Read(ref state);
            // Without a decrypted main registration, companyId is 0, uniqueId is null and the
            // result is false.
            companyId = current?.CompanyId ?? 0;
            uniqueId = current?.UniqueId;
            return uniqueId != null;
        }

        public async Task RefreshAsync(CancellationToken cancellationToken = default)
        {
            using var scope = scopeFactory.CreateScope();
            var dbContext = scope.ServiceProvider.GetRequiredService<WebReportsDatabaseContext>();
            var atRestEncryptionService = scope.ServiceProvider.GetRequiredService<IAtRestEncryptionService>();
            // Filled apart from the published state and swapped in only at the end, so a refresh
            // that throws leaves the last state in place.
            var next = new State();

            var registration = await dbContext.Registrations.AsNoTracking().FirstOrDefaultAsync(r => r.IsTenant == false, cancellationToken).ConfigureAwait(false);
            var fields = registration == null ? null : Decrypt(atRestEncryptionService, registration.Data, EncryptionPurpose.ApplicationRegistration, registration.Id);
            // Fields used: 0 is the company id (Convert.ToInt32 throws on text that is not a
            // number), 1 goes into the offline key, 6 is the unique id, 7 the status and 9 the
            // offline flag when present. A row with fewer than eight fields leaves the new state
            // inactive and empty.
            if (fields != null && fields.Length > 7)
            {
                next.CompanyId = Convert.ToInt32(fields[0]);
                next.UniqueId = fields[6];
                var isOffline = fields.Length > 9 && Convert.ToBoolean(fields[9]);
                next.IsActive = fields[7] == "Active" && (!isOffline || OfflineKeyIsCurrent(scope.ServiceProvider, fields));
            }

            foreach (var tenant in await dbContext.Registrations.AsNoTracking().Where(r => r.IsTenant).ToListAsync(cancellationToken).ConfigureAwait(false))
            {
                var tenantFields = Decrypt(atRestEncryptionService, tenant.Data, EncryptionPurpose.TenantRegistration, tenant.Id);
                // A tenant counts only if it is marked registered, decrypts to at least five
                // fields and has "Active" in field 3; field 2 holds its domain list text.
                if (tenant.IsRegistered && tenantFields != null && tenantFields.Length > 4 && tenantFields[3] == "Active")
                {
                    next.ActiveTenantDomains.Add(tenantFields[2]);
                }
            }

            Volatile.Write(ref state, next);
        }

        private string[] Decrypt(IAtRestEncryptionService atRestEncryptionService, string data, EncryptionPurpose purpose, int id)
        {
            var result = atRestEncryptionService.Decrypt(data, registrationKey, purpose, id.ToString());
            // Fields are separated by "!|!". A failed decryption gives null, and both callers
            // treat that as a missing row.
            return result.Succeeded ? result.Plaintext.Split("!|!") : null;
        }

        /// <summary>
        /// As RegistrationService.CheckRegistration: the configured offline key decrypts, under the
        /// company id, licence key and unique id, to an MMddyyyy date that is not yet past.
        /// </summary>
        private bool OfflineKeyIsCurrent(IServiceProvider services, string[] fields)
        {
            var key = services.GetRequiredService<IEncryptionService>().Decrypt(configuration.GetValue<string>("Registration:OfflineKey"), fields[0] + fields[1] + fields[6]);
            // The parsed date is midnight at the start of that day in local time, so the key stops
            // counting once that day begins. A key that decrypts to any other text counts as
            // expired.
            return DateTime.TryParseExact(key, "MMddyyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var expires) && DateTime.Now <= expires;
        }

        private sealed class State
        {
            public bool IsActive { get; set; }
            public int CompanyId { get; set; }
            public string UniqueId { get; set; }
            public List<string> ActiveTenantDomains { get; } = new List<string>();
        }
    }
}
