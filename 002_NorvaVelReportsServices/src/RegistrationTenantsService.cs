/*
 * Manages tenant registrations. Each tenant is a row in the Registrations table whose Data holds
 * company id, license key, email domain list, status and unique id as one delimited string,
 * encrypted at rest. Reads go through DecryptStoredRegistration and MapItems into TenantViewModel
 * objects. Writes go through GetEncryptedData and EncryptStoredRegistration, which bind the
 * ciphertext to the row's Id and tenant purpose. CheckRegistration posts each tenant to the
 * licensing endpoint and rewrites its status, and the create, update and delete paths save to the
 * database and then refresh the registration authorization cache. Every call to an async service
 * is blocked on synchronously.
 */
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Options;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Database.Entities;
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Net.Mail;


namespace NorvaVel.Reports.Services
{
    /// <summary>
    /// Holds no per-call state beyond the injected services and the encryption key that the
    /// constructor derives once.
    /// </summary>
    public class RegistrationTenantsService : IRegistrationTenantsService
    {
        private readonly WebReportsDatabaseContext dbContext;
        private readonly ILogger<RegistrationTenantsService> logger;
        private readonly IEncryptionService encryptionService;
        private readonly IAtRestEncryptionService atRestEncryptionService;
        private readonly IConfiguration configuration;
        private readonly IOptions<RegistrationOptions> registrationOptions;
        private readonly IOptions<ActiveDirectoryOptions> adOptions;
        private readonly IOptions<AuthenticationOptions> authOptions;
        private readonly LicensingServiceOptions licensingServiceOptions;
        private readonly IManagementService managementService;
        private readonly IRegistrationAuthorizationCache authorizationCache;
        /// <summary>
        /// Key passed to every Encrypt and Decrypt call, built by concatenating LicenseKey and
        /// CompanyID from RegistrationOptions. If either option changes, rows written under the old
        /// value are read back with the new one.
        /// </summary>
        private readonly string registrationKey;
        /// <summary>
        /// Status is compared with ordinal ==, so only the exact text "Active" counts as active.
        /// Any other stored text, or null from a failed decryption, is reported as inactive.
        /// </summary>
        private const string _activeStatus = "Active";
        private const string _InactiveStatus = "Inactive";
        public RegistrationTenantsService(
            WebReportsDatabaseContext dbContext,
            IEncryptionService encryptionService,
            IAtRestEncryptionService atRestEncryptionService,
            IConfiguration configuration, 
            IOptions<RegistrationOptions> registrationOptions, 
            IOptions<ActiveDirectoryOptions> adOptions, 
            IOptions<AuthenticationOptions> authOptions, 
            IOptions<LicensingServiceOptions> licensingServiceOptions, 
            ILogger<RegistrationTenantsService> logger, 
            IManagementService managementService,
            IRegistrationAuthorizationCache authorizationCache)
        {
            this.dbContext = dbContext;
            this.logger=logger;
            this.encryptionService = encryptionService;
            this.atRestEncryptionService = atRestEncryptionService;
            this.configuration = configuration;
            this.registrationOptions = registrationOptions;
            this.managementService = managementService;
            this.authorizationCache = authorizationCache;
            this.adOptions = adOptions;
            this.authOptions = authOptions;
            this.licensingServiceOptions = licensingServiceOptions.Value;
            this.registrationKey = registrationOptions.Value.LicenseKey + registrationOptions.Value.CompanyID;
           
        }
        /// <summary>
        /// Decrypts the row and returns its ninth delimited field. When decryption fails, the
        /// "Incorrect Key" text has no delimiter, Split yields one element, and null is returned.
        /// </summary>
        public string GetLastCheckDate(Registration registration)
        {
            string newContent = DecryptStoredRegistration(registration);
            var oldContent = newContent.Split("!|!");
            if(oldContent.Length > 1)
            {
                return oldContent[8];
            }
            return null;
        }
        public void CheckRegistration(DateTime lastCheckDate)
        {
            try
            {
                // Covers every tenant row except those whose CreatedBy is "Migration Process". The
                // single lastCheckDate argument decides the timing for all of them.
                var registeredTenants = dbContext.Registrations.Where(r => r.IsTenant && r.CreatedBy != "Migration Process").ToList();
                foreach (Registration tenant in registeredTenants)
                {
                    LoggingExtension.LogApplication(logger, $"RegistrationService | Checking Registration", "Background");
                    if (tenant != null)
                    {
                        // Example: with lastCheckDate 31 days ago, the licensing check runs. A
                        // non-confirming reply changes nothing until 33 days have passed, so a
                        // tenant checked 34 days ago with no confirmation is set to Inactive.
                        if (lastCheckDate.AddDays(30) <= DateTime.Now)
                        {
                            TenantViewModel view = new TenantViewModel()
                            {
                                Id = tenant.Id,
                                IsRegistered = tenant.IsRegistered,
                                CreatedBy = tenant.CreatedBy,
                                CreatedOn = tenant.CreatedOn,
                                UpdatedBy = tenant.UpdatedBy,
                                UpdatedOn = tenant.UpdatedOn,
                            };
                            // Fills CompanyId, LicenseKey and UniqueID from the decrypted Data. If
                            // decryption failed, they keep their defaults and the request below
                            // carries CompanyID "0".
                            view = MapItems(view, tenant);


                            // Only the company id, license key, unique id and this assembly's
                            // version carry tenant data. The other fields are sent empty or zero.
                            var registration = new Register()
                            {
                                CompanyID = view.CompanyId.ToString(),
                                Key = view.LicenseKey,
                                Country = "",
                                Developer = 0,
                                Phone = "",
                                Ver = typeof(RegistrationService).Assembly.GetName().Version.ToString()
                            };
                            registration.UniqueID = view.UniqueID;

                            try
                            {
                                HttpClient httpClient = new HttpClient();
                                var content = new StringContent(JsonConvert.SerializeObject(registration, Newtonsoft.Json.Formatting.Indented), Encoding.UTF8, "application/json");
                                var result = httpClient.PostAsync(licensingServiceOptions.GetEndpoint("CheckForWRRegistration"), content).GetAwaiter().GetResult();
                                var resultContent = result.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                                // The tenant counts as confirmed only when the response body
                                // contains this exact phrase. The HTTP status code is not read.
                                if (resultContent.Contains("WR Already Registered"))
                                {
                                    // The view carries the tenant's existing Id, so
                                    // UpdateTenantRegistration takes its update branch,
                                    // re-encrypts Data with the new status and records "Background
                                    // Check" as UpdatedBy.
                                    UpdateTenantRegistration(view, "Background Check", _activeStatus);
                                    LoggingExtension.LogApplication(logger, $"RegistrationService | Registration Validated", "Background");
                                }
                                else if(lastCheckDate.AddDays(33) <= DateTime.Now)
                                {
                                    UpdateTenantRegistration(view, "Background Check", _InactiveStatus);
                                    LoggingExtension.LogApplication(logger, $"RegistrationService | Registration not valid: {resultContent}", "Background");
                                }
                            }
                            catch(Exception ex)
                            {
                                LoggingExtension.LogApplication(logger, $"Error : RegistrationService | Error Checking Registration:{ex.Message}", "Background");
                                // Rethrowing ends the loop, so tenants after the failing one are
                                // not checked in this run. The outer catch then logs the same
                                // message a second time.
                                throw;
                            }
                        }

                    }

                }
            }
            catch (Exception ex)
            {
                LoggingExtension.LogApplication(logger, $"Error : RegistrationService | Error Checking Registration:{ex.Message}", "Background");
                throw;
            }


        }
        public IEnumerable<TenantViewModel> GetTenantsRegistration()
        {
            List<TenantViewModel> _viewModels = new List<TenantViewModel>();
            // Every tenant row is decrypted twice, once in MapItems and once in GetStatus.
            var _tenants = dbContext.Registrations.Where(r=>r.IsTenant).ToList();
            if (_tenants == null || !_tenants.Any())
                return _viewModels;

            foreach (var tenant in _tenants)
            {
                TenantViewModel viewModel = new TenantViewModel()
                {
                    Id = tenant.Id,
                    IsRegistered = tenant.IsRegistered,
                    CreatedBy = tenant.CreatedBy,
                    CreatedOn = tenant.CreatedOn,
                    UpdatedBy = tenant.UpdatedBy,
                    UpdatedOn = tenant.UpdatedOn,
                };
                viewModel = MapItems(viewModel, tenant);
                var status = GetStatus(tenant);
                if (status == _activeStatus)
                {
                    viewModel.ViewMessage = "Registration is Active";
                }
                else
                {
                    viewModel.ViewMessage = "Registration is Inactive";
                }
                _viewModels.Add(viewModel);
            }
            return _viewModels;
        }
        public TenantViewModel GetTenantBy(int id)
        {
            // A missing Id and a row that is not a tenant both produce the same exception.
            var tenant = dbContext.Registrations.FirstOrDefault(r => r.Id == id && r.IsTenant);
            if (tenant == null)
                throw new Exception("Selected Tenant is not existing");
            TenantViewModel viewModel = new TenantViewModel()
            {
                Id = tenant.Id,
                IsRegistered = tenant.IsRegistered,
                CreatedBy = tenant.CreatedBy,
                CreatedOn = tenant.CreatedOn,
                UpdatedBy = tenant.UpdatedBy,
                UpdatedOn = tenant.UpdatedOn,
            };
            viewModel = MapItems(viewModel, tenant);
            var status = GetStatus(tenant);
            if (status == _activeStatus)
            {
                viewModel.ViewMessage = "Registration is Active";
            }
            else
            {
                viewModel.ViewMessage = "Registration is Inactive";
            }
            return viewModel;
        }
        public bool CheckForTenants()
        {
            // Builds and decrypts the full tenant list just to test whether any tenant rows exist.
            return GetTenantsRegistration().ToList().Any();
        }
        public bool CheckIfEmailDomainIsValid(string emailAdress, bool isRegistered)
        {
            var host = string.Empty;
            if (string.IsNullOrEmpty(emailAdress))
                throw new Exception("User email is invalid");
            // The MailAddress constructor throws FormatException for a malformed address before
            // the host check is reached.
            MailAddress address = new MailAddress(emailAdress);
            host = address.Host;
            if (string.IsNullOrEmpty(host))
                throw new Exception("User domain is invalid");
            var tenants = GetTenantsRegistration().ToList();
            var matchFound = false;
            if (isRegistered)
            {
                // Matching is a substring test against the tenant's whole domain text. A host
                // "a.com" matches a stored "a.com;b.com", and so does a host "a.co".
                matchFound = tenants.Any(r => r.EmailDomain.Contains(host) && r.IsRegistered && r.Status== _activeStatus);
            }
            else
            {
                matchFound = tenants.Any(r => r.EmailDomain.Contains(host));
            }

            return matchFound;
        }
        public void DeleteTenantRegistration(int id)
        {
            // All changes to the database context below are committed together. If an exception
            // occurs, Commit is never reached and the transaction is disposed uncommitted.
            using (var transaction = dbContext.Database.BeginTransaction())
            {
                try
                {
                    // An id of zero or a negative id does nothing and falls through to return
                    // without error.
                    if (id!=0)
                    {
                        if (id > 0)
                        {
                            var tenant = dbContext.Registrations.FirstOrDefault(r => r.Id == id && r.IsTenant);
                            TenantViewModel view = new TenantViewModel()
                            {
                                Id = tenant.Id,
                                IsRegistered = tenant.IsRegistered,
                                CreatedBy = tenant.CreatedBy,
                                CreatedOn = tenant.CreatedOn,
                                UpdatedBy = tenant.UpdatedBy,
                                UpdatedOn = tenant.UpdatedOn,
                            };
                            view = MapItems(view, tenant);
                            // Example: "a.com; b.com,," splits into "a.com" and " b.com". Empty
                            // entries are dropped, and each domain is trimmed where it is used
                            // below.
                            var _emails = view.EmailDomain.Split(new[] { ";", "," }, StringSplitOptions.RemoveEmptyEntries);
                            //Delete all existing users with this tenant
                            var allUsers = managementService.GetUsersAsync().GetAwaiter().GetResult();
                            foreach (var domain in _emails)
                            {
                                // A user matches when their email or name ends with "@" and
                                // this domain.
                                var domainUsers = allUsers.Where(u=> (!string.IsNullOrEmpty(u.Email) && u.Email.EndsWith("@" + domain.Trim(), StringComparison.OrdinalIgnoreCase)) || (!string.IsNullOrEmpty(u.Name) && u.Name.EndsWith("@" + domain.Trim(), StringComparison.OrdinalIgnoreCase))).ToList();
                                if (domainUsers.Any())
                                {
                                    foreach (var user in domainUsers)
                                    {
                                        managementService.DeleteUserAsync(user.CurrentId).GetAwaiter().GetResult();
                                    }
                                }

                            }
                            //Delete Tenant
                            dbContext.Registrations.Remove(tenant);
                            dbContext.SaveChanges();
                            transaction.Commit();
                            // The cache is refreshed after Commit so that it reads the state with
                            // the tenant already removed.
                            this.RefreshAuthorizationCache();
                            LoggingExtension.LogApplication(logger, $"RegistrationTenantsService | Tenants Registration Deleted Successful", "Background");
                        }
                    }
                    return;
                }
                catch (Exception ex)
                {
                    LoggingExtension.LogApplication(logger, $"RegistrationTenantsService | Tenants Registration Deleted Error: {ex.Message}", "Background");
                    throw;
                }
            }
        }
        public void UpdateTenantRegistration(TenantViewModel viewModel, string userId, string status)
        {
            // Id 0 means a new tenant is inserted. Any other Id updates the existing tenant row
            // with that Id.
            if (viewModel.Id == 0)
            {
                using (var transaction = dbContext.Database.BeginTransaction())
                {
                    var registration = new Registration()
                    {
                        IsRegistered = true,
                        CreatedBy = userId,
                        CreatedOn = DateTime.Now,
                        IsTenant = true
                    };
                    viewModel.Status = status;
                    registration.Data = null;
                    dbContext.Registrations.Add(registration);
                    // This first save inserts the row with null Data so that the row's Id is set.
                    // EncryptStoredRegistration needs that Id, because it uses it as the subject
                    // when encrypting.
                    dbContext.SaveChanges();
                    registration.Data = GetEncryptedData(viewModel, registration);
                    // The second save stores the encrypted Data. Both saves sit in one
                    // transaction, so a failed encryption leaves no row behind.
                    dbContext.SaveChanges();
                    transaction.Commit();
                    this.RefreshAuthorizationCache();
                    LoggingExtension.LogApplication(logger, $"RegistrationTenantsService | Tenants Registration Successful", "Background");
                }

            }
            else
            {
                // The update branch uses no explicit transaction. It relies on the single
                // SaveChanges call and re-encrypts all five fields from the view model, not only
                // the status.
                var registration = dbContext.Registrations.FirstOrDefault(r => r.Id == viewModel.Id && r.IsTenant);
                registration.IsRegistered = true;
                registration.IsTenant = true;
                registration.UpdatedOn = DateTime.Now;
                registration.UpdatedBy = userId;
                viewModel.Status = status;
                registration.Data = GetEncryptedData(viewModel, registration);
                // Marks the whole entity as modified, so every column is written, not just the
                // ones changed above.
                dbContext.Registrations.Update(registration).State = EntityState.Modified;
                dbContext.SaveChanges();
                this.RefreshAuthorizationCache();
                LoggingExtension.LogApplication(logger, $"RegistrationTenantsService | Tenants Registration Updated", "Background");

            }

        }
        /// <summary>
        /// Throws if another tenant already has the same CompanyId or overlaps on an email domain.
        /// Returns normally when there is no conflict.
        /// </summary>
        public void ValidationException(TenantViewModel viewModel)
        {
            var _currentTenants = GetTenantsRegistration();
            // The tenant being edited is excluded by Id, so saving a tenant unchanged does not
            // conflict with itself. A new tenant with Id 0 is compared against every existing
            // tenant.
            _currentTenants = _currentTenants.Where(r => r.Id != viewModel.Id).ToList();
            if (_currentTenants.Any(r => r.CompanyId == viewModel.CompanyId))
            {
                throw new Exception("Provided Company Id already exists with other tenant");
            }
            var _emails = viewModel.EmailDomain.Split(new[] { ";", "," }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var domain in _emails)
            {
                // This is a substring test on each other tenant's domain text. Entries are not
                // trimmed here, so "a.com, b.com" searches for " b.com" with its leading space.
                if (_currentTenants.Any(r => r.EmailDomain.Contains(domain)))
                {
                    throw new Exception("Provided Email Domain already exists with other tenant");
                }
            }
        }


        /// <summary>
        /// Reads the layout written by GetEncryptedData: index 0 company id, 1 license key, 2 email
        /// domains, 3 status, 4 unique id. When decryption failed, the view model is returned
        /// unchanged.
        /// </summary>
        private TenantViewModel MapItems(TenantViewModel viewModel, Registration tenant)
        {
            var newContent = DecryptStoredRegistration(tenant);
            var oldContent = newContent.Split("!|!");
           
            if (oldContent.Length > 1)
            {
                // Convert.ToInt32 throws FormatException if the first field is not a number.
                viewModel.CompanyId = Convert.ToInt32(oldContent[0]);
                viewModel.LicenseKey = oldContent[1];
                viewModel.EmailDomain =oldContent[2];
                viewModel.Status = oldContent[3];
                viewModel.UniqueID = oldContent[4];
            }
          

            return viewModel;
        }
        /// <summary>
        /// Reads a seven-field layout from the same Data column: company id, key, first name, last
        /// name, email, password and unique id at indexes 0 to 6.
        /// </summary>
        private RegistrationViewModel MapItems(RegistrationViewModel viewModel, Registration registration)
        {
            var newContent = DecryptStoredRegistration(registration);
            var oldContent = newContent.Split("!|!");
            if (oldContent.Length > 1)
            {
                viewModel.CompanyId = Convert.ToInt32(oldContent[0]);
                viewModel.Key = oldContent[1];
                viewModel.FirstName = oldContent[2];
                viewModel.LastName = oldContent[3];
                viewModel.Email = oldContent[4];
                viewModel.Password = oldContent[5];
                viewModel.UniqueID = oldContent[6];
            }


            return viewModel;
        }
        private string GetEncryptedData(TenantViewModel viewModel, Registration registration)
        {
            string delim = "!|!";
            // The field order must match the indexes MapItems reads. A field that itself contained
            // "!|!" would shift every later index. Example: 42, "K", "a.com;b.com", "Active", "U"
            // becomes "42!|!K!|!a.com;b.com!|!Active!|!U".
            string[] contentToBeEncoded = { viewModel.CompanyId.ToString(), viewModel.LicenseKey, viewModel.EmailDomain, viewModel.Status, viewModel.UniqueID };

            string content = String.Join(delim, contentToBeEncoded);
            content = EncryptStoredRegistration(content, registration);
            return content;
        }
        /// <summary>
        /// Returns the status field at index 3, or null when the row cannot be decrypted.
        /// </summary>
        private string GetStatus(Registration tenant)
        {
            string newContent = DecryptStoredRegistration(tenant);
            var oldContent = newContent.Split("!|!");
            if (oldContent.Length > 1)
            {
                return oldContent[3];
            }


            return null;
        }

        private string DecryptStoredRegistration(Registration registration)
        {
            // Passes the same key, and the same purpose and subject choice, that
            // EncryptStoredRegistration uses. Decryption depends on the row keeping its Id and
            // IsTenant flag.
            var decryption = atRestEncryptionService.Decrypt(
                registration.Data,
                registrationKey,
                registration.IsTenant ? EncryptionPurpose.TenantRegistration : EncryptionPurpose.ApplicationRegistration,
                registration.Id.ToString());
            // On failure, this sentinel text contains no "!|!" delimiter, so every caller's Length
            // > 1 check treats the row as having no data instead of throwing.
            return decryption.Succeeded ? decryption.Plaintext : "Incorrect Key";
        }
        private void RefreshAuthorizationCache()
        {
            // Blocks until the cache refresh finishes, so when a create, update or delete method
            // returns, the refresh has completed.
            authorizationCache.RefreshAsync().GetAwaiter().GetResult();
        }

        private string EncryptStoredRegistration(string plaintext, Registration registration)
        {
            var purpose = registration.IsTenant ? EncryptionPurpose.TenantRegistration : EncryptionPurpose.ApplicationRegistration;
            var subjectId = registration.Id.ToString();
            var ciphertext = atRestEncryptionService.Encrypt(plaintext, registrationKey, purpose, subjectId);
            // The fresh ciphertext is decrypted straight back with the same inputs, so a mismatch
            // is caught before anything is saved.
            var roundTrip = atRestEncryptionService.Decrypt(ciphertext, registrationKey, purpose, subjectId);

            // Both a failed decryption and an ordinal text mismatch abort the save with
            // InvalidOperationException. When creating a new tenant, this happens inside the open
            // transaction, which is then left uncommitted.
            if (!roundTrip.Succeeded || !string.Equals(roundTrip.Plaintext, plaintext, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("At-rest encryption verification failed.");
            }

            return ciphertext;
        }
    }
}
