/*
 * Maintains the single non-tenant registration row. Its Data column holds a "!|!"-delimited record
 * encrypted at rest with a key built from the configured license key and company ID. That record
 * has ten fields: company ID, key, first name, last name, email, password, unique ID, status, last
 * check date and offline flag. Every read decrypts and splits this record again. Every write
 * rebuilds the whole record, re-encrypts and verifies it, saves it, and then refreshes the
 * registration authorization cache. Online status comes from posting to a licensing service
 * endpoint, and offline status from decrypting a configured offline key into an expiry date. After
 * an update, MigrationProcess may derive one tenant row from an active registration. All calls
 * block synchronously on their HTTP and cache tasks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Options;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Database.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace NorvaVel.Reports.Services
{
    /// <summary>
    /// Holds no state of its own between calls apart from the injected services and the derived
    /// registrationKey. Each public method loads the non-tenant row fresh from the context.
    /// </summary>
    public class RegistrationService : IRegistrationService
    {
        //Declare Private Vairables
        private readonly WebReportsDatabaseContext dbContext;
        /// <summary>
        /// encryptionService is used only to decrypt the configured offline key. Row Data goes
        /// through atRestEncryptionService instead.
        /// </summary>
        private readonly ILogger<RegistrationService> logger; private readonly IEncryptionService encryptionService;
        private readonly IAtRestEncryptionService atRestEncryptionService;
        private readonly IConfiguration configuration;
        private readonly IOptions<RegistrationOptions> registrationOptions;
        /// <summary>
        /// adOptions and authOptions are read only by MigrationProcess, to decide where the
        /// tenant's domain list comes from.
        /// </summary>
        private readonly IOptions<ActiveDirectoryOptions> adOptions;
        private readonly IOptions<AuthenticationOptions> authOptions;
        /// <summary>
        /// Unwrapped once at construction; GetEndpoint resolves the named licensing endpoints used
        /// for posting.
        /// </summary>
        private readonly LicensingServiceOptions licensingServiceOptions;
        private readonly IManagementService managementService;
        /// <summary>
        /// Refreshed after each path that saves registration data, so authorization decisions
        /// follow the newly stored status.
        /// </summary>
        private readonly IRegistrationAuthorizationCache authorizationCache;
        /// <summary>
        /// Passphrase for every at-rest encrypt and decrypt of registration rows. If either
        /// configured option changes, existing rows no longer decrypt and are treated as having no
        /// record.
        /// </summary>
        private readonly string registrationKey;

        //Declare Public Methods
        public RegistrationService(WebReportsDatabaseContext dbContext,
            IEncryptionService encryptionService, IAtRestEncryptionService atRestEncryptionService, IConfiguration configuration, IOptions<RegistrationOptions> registrationOptions, IOptions<ActiveDirectoryOptions> adOptions,
            IOptions<AuthenticationOptions> authOptions, IOptions<LicensingServiceOptions> licensingServiceOptions, IManagementService managementService, IRegistrationAuthorizationCache authorizationCache, ILogger<RegistrationService> logger)
        {
            this.dbContext = dbContext;
            this.logger = logger;
            this.encryptionService = encryptionService;
            this.atRestEncryptionService = atRestEncryptionService;
            this.configuration = configuration;
            this.registrationOptions = registrationOptions;
            this.managementService = managementService;
            this.authorizationCache = authorizationCache;
            this.adOptions = adOptions;
            this.authOptions = authOptions;
            this.licensingServiceOptions = licensingServiceOptions.Value;
            // Plain concatenation, so a license key "ABC" with company ID "42" gives "ABC42".
            // Another pair that concatenates to the same text yields the same passphrase.
            registrationKey = registrationOptions.Value.LicenseKey + registrationOptions.Value.CompanyID;
        }


        /// <summary>
        /// Get Registration (Active or Inactive)
        /// </summary>
        /// <returns></returns>
        public RegistrationViewModel? GetRegistration()
        {
            // Takes the first row that is not a tenant. The code relies on one such row, since
            // UpdateRegistration creates it only when none is found. Returns null before any
            // decryption when no registration exists.
            var item = dbContext.Registrations.FirstOrDefault(r => r.IsTenant == false);
            if (item == null)
            {
                return null;
            }
            // Copies the unencrypted columns. data still carries ciphertext; the readable fields
            // come from MapItems.
            var mappedItem = new RegistrationViewModel()
            {
                Id = item.Id,
                IsRegistered = item.IsRegistered,
                CreatedBy = item.CreatedBy,
                CreatedOn = item.CreatedOn,
                UpdatedBy = item.UpdatedBy,
                UpdatedOn = item.UpdatedOn,
                data = item.Data
            };
            // If the record cannot be decrypted, MapItems leaves CompanyId, Key, UniqueID and the
            // other fields at their defaults.
            mappedItem = MapItems(mappedItem, item);
            mappedItem.IsOffline = GetIsOffline(item);
            
            //*** Offline Expiration Date ***
            if (mappedItem.IsOffline)
            {
                 
                // The configured offline key is decrypted with a passphrase made of CompanyId, Key
                // and UniqueID joined without separators, so company 42, key "K1" and unique ID
                // "U9" give "42K1U9". An offline key issued for any other combination therefore
                // fails.
                var key = encryptionService.Decrypt(configuration.GetValue<string>("Registration:OfflineKey"), mappedItem.CompanyId.ToString()+mappedItem.Key+mappedItem.UniqueID);
                // The literal "Incorrect Key" is treated as the failure result of the decryption.
                if(key != "Incorrect Key")
                {

                    // The plaintext must be exactly eight digits in month, day, year order. It is
                    // redisplayed with slashes. Any other text throws a FormatException out of
                    // this method, because nothing here catches it.
                    mappedItem.Exp = DateTime.ParseExact(key, "MMddyyyy", CultureInfo.InvariantCulture).ToString("MM/dd/yyyy");
                }
                else
                {
                    // Exp then carries the failure text itself, so the view shows it instead of a
                    // date.
                    mappedItem.Exp = key;
                }

            }

            // GetStatus decrypts the record on every comparison, up to three times here. The
            // comparisons are exact. A null status, or any text other than these three, leaves
            // ViewMessage unset.
            if (GetStatus(item) == "Active")
            {
                mappedItem.ViewMessage = "Registration is Active";
            }
            else if (GetStatus(item) == "Inactive")
            {
                if (mappedItem.IsOffline == true)
                {
                    // The inactive offline message lists the three values that form the offline
                    // key passphrase above, so a new key can be issued for them.
                    mappedItem.ViewMessage = $"Offline Registration is Inactive, Please Send your Unique ID({mappedItem.UniqueID}), CompanyID({mappedItem.CompanyId}), and License Key({mappedItem.Key}) to recieve an offline key for your appsettings";
                }
                else
                {
                    mappedItem.ViewMessage = "Registration is Inactive";
                }
            }
            else if (GetStatus(item) == "Inactive Offline Key Required")
            {
                mappedItem.ViewMessage = "Registration is Inactive Offline Key is Required";
            }

            return mappedItem;
        }
        /// <summary>
        /// Get Registration (Active or Inactive)
        /// </summary>
        /// <param name="RawStatus">return raw status of DB</param>
        /// <returns></returns>
        public RegistrationViewModel? GetRegistration(bool RawStatus)
        {
            var item = dbContext.Registrations.FirstOrDefault(r => r.IsTenant == false);
            if (item == null)
            {
                return null;
            }
            var mappedItem = new RegistrationViewModel()
            {
                Id = item.Id,
                IsRegistered = item.IsRegistered,
                CreatedBy = item.CreatedBy,
                CreatedOn = item.CreatedOn,
                UpdatedBy = item.UpdatedBy,
                UpdatedOn = item.UpdatedOn,
                data = item.Data
            };
            mappedItem = MapItems(mappedItem, item);
            mappedItem.IsOffline = GetIsOffline(item);

            // Null when the record cannot be decrypted or has a single field.
            mappedItem.ViewMessage = GetStatus(item);

            
            return mappedItem;
        }

        /// <summary>
        /// Forces an online licensing check regardless of the last check date or the offline flag.
        /// A non-tenant row must exist, since item is dereferenced below before the try block.
        /// </summary>
        public void CheckRegistrationNoDateCheck()
        {
            
            var item = dbContext.Registrations.FirstOrDefault(r => r.IsTenant == false);

            LoggingExtension.LogApplication(logger, "RegistrationService | Checking Registration", "Background", null, null, 0, null, 54);

            var mappedItem = new RegistrationViewModel()
            {
                Id = item.Id,
                IsRegistered = item.IsRegistered,
                CreatedBy = item.CreatedBy,
                CreatedOn = item.CreatedOn,
                UpdatedBy = item.UpdatedBy,
                UpdatedOn = item.UpdatedOn,
                data = item.Data
            };
            mappedItem = MapItems(mappedItem, item);

            // Payload for the licensing service. Country and Phone are sent empty and Developer as
            // 0. Ver is this assembly's version.
            var model = new Register()
            {
                CompanyID = mappedItem.CompanyId.ToString(),
                Key = mappedItem.Key,
                FirstName = mappedItem.FirstName,
                LastName = mappedItem.LastName,
                Email = mappedItem.Email,
                Password = mappedItem.Password,
                Country = "",
                Developer = 0,
                Phone = "",
                Ver = typeof(RegistrationService).Assembly.GetName().Version.ToString()

            };

            // UniqueID is set after the initializer and, like the rest, comes from the decrypted
            // record.
            model.UniqueID = mappedItem.UniqueID;
            try 
            { 
                // A new HttpClient is created for each check, and the call blocks on the post and
                // on reading the response body.
                var client = new HttpClient();

                var content = new StringContent(JsonConvert.SerializeObject(model, Formatting.Indented), Encoding.UTF8, "application/json");

                var response = client.PostAsync(licensingServiceOptions.GetEndpoint("CheckForWRRegistration"), content).GetAwaiter().GetResult();
                var responseString = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                // Success is decided only by this substring in the response body, whatever the
                // HTTP status code.
                if (responseString.Contains("WR Already Registered"))
                {
                    // Index 6 (the unique ID) is carried over from the stored record. If
                    // decryption failed, the split has a single element, and this indexing throws
                    // into the catch below.
                    var DecryptedString = DecryptStoredRegistration(item).Split("!|!");
                    // Rebuilds all ten fields with status Active and a fresh last check date, and
                    // keeps the offline flag. DateTime.Now is written through the current
                    // culture's ToString, which is how CheckRegistration later parses it back with
                    // Convert.ToDateTime.
                    var finalString = string.Join("!|!", new object[]
                    {
                        mappedItem.CompanyId,
                        mappedItem.Key,
                        mappedItem.FirstName,
                        mappedItem.LastName,
                        mappedItem.Email,
                        mappedItem.Password,
                        DecryptedString[6],
                        "Active",
                        DateTime.Now,
                        GetIsOffline(item)
                    });
                    // IsRegistered stays true in both outcomes. Active or inactive state lives
                    // only in the encrypted status field.
                    item.IsRegistered = true;
                    item.Data = EncryptStoredRegistration(finalString, item);
                    item.UpdatedOn = DateTime.Now;
                    // Marks the whole entity modified, so every column is written, not just Data
                    // and UpdatedOn.
                    dbContext.Registrations.Update(item).State = EntityState.Modified;
                    dbContext.SaveChanges();
                    RefreshAuthorizationCache();

                    LoggingExtension.LogApplication(logger, "RegistrationService | Registration Validated", "Background", null, null, 0, null, 55);
                }
                else
                {
                    // On failure, index 8 keeps the previous last check date, so the 30-day window
                    // in CheckRegistration is not restarted. Unlike CheckRegistration, this path
                    // marks the record Inactive at once, with no grace period.
                    var DecryptedString = DecryptStoredRegistration(item).Split("!|!");
                    var finalString = string.Join("!|!", new object[]
                    {
                        mappedItem.CompanyId,
                        mappedItem.Key,
                        mappedItem.FirstName,
                        mappedItem.LastName,
                        mappedItem.Email,
                        mappedItem.Password,
                        DecryptedString[6],
                        "Inactive",
                        DecryptedString[8],
                        GetIsOffline(item)
                    });
                    item.IsRegistered = true;
                    item.Data = EncryptStoredRegistration(finalString, item);
                    item.UpdatedOn = DateTime.Now;
                    dbContext.Registrations.Update(item).State = EntityState.Modified;
                    dbContext.SaveChanges();

                    RefreshAuthorizationCache();

                    // The licensing service's full response body is appended to the log text.
                    LoggingExtension.LogApplication(logger, "RegistrationService | Registration not valid: " + responseString, "Background", null, null, 0, null, 56);
                }
            }catch(Exception ex)
            {
                LoggingExtension.LogApplication(logger, "Error : RegistrationService | Error Checking Registration:" + ex.Message, "Background", null, null, 0, null, 52);
                // Errors are logged and rethrown, so callers still see the failure.
                throw;
            }

        }

        /// <summary>
        /// for background process to check registration continue
        /// </summary>
        public DateTime CheckRegistration()
        {

            // Default result when there is no registration row or no check is due.
            DateTime lastCheckDate = DateTime.Now;
            try
            {
                var item = dbContext.Registrations.FirstOrDefault(r => r.IsTenant == false);

                LoggingExtension.LogApplication(logger, "RegistrationService | Checking Registration", "Background", null, null, 0, null, 54);

                if (item != null)
                {
                    // Convert.ToDateTime returns DateTime.MinValue for a null string. An
                    // undecryptable record therefore looks long overdue and is checked at once,
                    // but its index lookups then throw.
                    lastCheckDate = Convert.ToDateTime(GetLastCheckDate(item));
                    if (GetIsOffline(item) == true)
                    {
                        // With this shift, the 30-day test below passes unless the stored date is
                        // more than 30 days in the future. For example, a date 10 days ago becomes
                        // 70 days ago, plus 30 is 40 days ago, so offline registrations are
                        // rechecked on practically every call.
                        lastCheckDate = lastCheckDate.AddDays(-60);
                    }

                    // For online rows the licensing call happens only once the last successful
                    // check is 30 or more days old. At 31 days it runs; at 29 it returns the
                    // stored date without contacting anything.
                    if (lastCheckDate.AddDays(30) <= DateTime.Now)
                    {
                        var mappedItem = new RegistrationViewModel()
                        {
                            Id = item.Id,
                            IsRegistered = item.IsRegistered,
                            CreatedBy = item.CreatedBy,
                            CreatedOn = item.CreatedOn,
                            UpdatedBy = item.UpdatedBy,
                            UpdatedOn = item.UpdatedOn,
                            data = item.Data
                        };
                        mappedItem = MapItems(mappedItem, item);

                        var model = new Register()
                        {
                            CompanyID = mappedItem.CompanyId.ToString(),
                            Key = mappedItem.Key,
                            FirstName = mappedItem.FirstName,
                            LastName = mappedItem.LastName,
                            Email = mappedItem.Email,
                            Password = mappedItem.Password,
                            Country = "",
                            Developer = 0,
                            Phone = "",
                            Ver = typeof(RegistrationService).Assembly.GetName().Version.ToString()

                        };

                        model.UniqueID = mappedItem.UniqueID;
                        // Offline rows never post to the licensing service; they are judged only
                        // by the configured offline key.
                        model.IsOffline = GetIsOffline(item);
                        if(model.IsOffline == true)
                        {
                            // Uses the same passphrase layout as GetRegistration: CompanyID, Key
                            // and UniqueID concatenated.
                            var key = encryptionService.Decrypt(configuration.GetValue<string>("Registration:OfflineKey"), model.CompanyID + model.Key +model.UniqueID);
                            if (key != "Incorrect Key")
                            {
                                // ParseExact yields midnight at the start of the encoded day, so
                                // from the first moment after that midnight the key already counts
                                // as expired.
                                var finalkey = DateTime.ParseExact(key, "MMddyyyy", CultureInfo.InvariantCulture);
                                if (DateTime.Now <= finalkey)
                                {
                                    // A valid, unexpired key re-marks the record Active with a
                                    // fresh check date and the offline flag written as "True".
                                    var DecryptedString = DecryptStoredRegistration(item).Split("!|!");
                                    var finalString = string.Join("!|!", new object[]
                                    {
                                        mappedItem.CompanyId,
                                        mappedItem.Key,
                                        mappedItem.FirstName,
                                        mappedItem.LastName,
                                        mappedItem.Email,
                                        mappedItem.Password,
                                        DecryptedString[6],
                                        "Active",
                                        DateTime.Now,
                                        "True"
                                    });
                                    item.IsRegistered = true;
                                    item.Data = EncryptStoredRegistration(finalString, item);
                                    item.UpdatedOn = DateTime.Now;
                                    dbContext.Registrations.Update(item).State = EntityState.Modified;
                                    dbContext.SaveChanges();
                                    RefreshAuthorizationCache();

                                    LoggingExtension.LogApplication(logger, "RegistrationService | Offline Registration Validated", "Background", null, null, 0, null, 55);
                                }
                                else
                                {
                                    // An expired key turns the record Inactive only when the
                                    // shifted date plus 33 days has passed. This is the stored
                                    // date minus 27 days, so a record stamped 5 days ago (65 after
                                    // shifting, plus 33 is 32 days ago) goes inactive.
                                    if (lastCheckDate.AddDays(33) <= DateTime.Now)
                                    {
                                        var DecryptedString = DecryptStoredRegistration(item).Split("!|!");
                                        var finalString = string.Join("!|!", new object[]
                                        {
                                            mappedItem.CompanyId,
                                            mappedItem.Key,
                                            mappedItem.FirstName,
                                            mappedItem.LastName,
                                            mappedItem.Email,
                                            mappedItem.Password,
                                            DecryptedString[6],
                                            "Inactive",
                                            DecryptedString[8],
                                            "True"
                                        });
                                        item.IsRegistered = true;
                                        item.Data = EncryptStoredRegistration(finalString, item);
                                        item.UpdatedOn = DateTime.Now;
                                        dbContext.Registrations.Update(item).State = EntityState.Modified;
                                        dbContext.SaveChanges();

                                        RefreshAuthorizationCache();

                                        LoggingExtension.LogApplication(logger, "RegistrationService | Offline Registration expired/not valid", "Background", null, null, 0, null, 56);
                                    }
                                }
                            }
                            else
                            {
                                // A key that does not decrypt turns the record Inactive at once,
                                // with no grace period, and keeps the old check date.
                                var DecryptedString = DecryptStoredRegistration(item).Split("!|!");
                                var finalString = string.Join("!|!", new object[]
                                {
                                        mappedItem.CompanyId,
                                        mappedItem.Key,
                                        mappedItem.FirstName,
                                        mappedItem.LastName,
                                        mappedItem.Email,
                                        mappedItem.Password,
                                        DecryptedString[6],
                                        "Inactive",
                                        DecryptedString[8],
                                        "True"
                                    });
                                item.IsRegistered = true;
                                item.Data = EncryptStoredRegistration(finalString, item);
                                item.UpdatedOn = DateTime.Now;
                                dbContext.Registrations.Update(item).State = EntityState.Modified;
                                dbContext.SaveChanges();

                                RefreshAuthorizationCache();

                                LoggingExtension.LogApplication(logger, "RegistrationService | Registration not valid: Invalid Offline Key.", "Background", null, null, 0, null, 56);
                            }
                        }
                        else
                        {
                            // Online path: failures inside this block are logged here, then logged
                            // again by the outer catch before propagating.
                            try
                            {
                                var client = new HttpClient();

                                var content = new StringContent(JsonConvert.SerializeObject(model, Formatting.Indented), Encoding.UTF8, "application/json");

                                var response = client.PostAsync(licensingServiceOptions.GetEndpoint("CheckForWRRegistration"), content).GetAwaiter().GetResult();
                                var responseString = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                                // Same substring test as CheckRegistrationNoDateCheck. Success
                                // restamps the check date and stores the offline flag as "False".
                                if (responseString.Contains("WR Already Registered"))
                                {
                                    var DecryptedString = DecryptStoredRegistration(item).Split("!|!");
                                    var finalString = string.Join("!|!", new object[]
                                    {
                                        mappedItem.CompanyId,
                                        mappedItem.Key,
                                        mappedItem.FirstName,
                                        mappedItem.LastName,
                                        mappedItem.Email,
                                        mappedItem.Password,
                                        DecryptedString[6],
                                        "Active",
                                        DateTime.Now,
                                        "False"
                                    });
                                    item.IsRegistered = true;
                                    item.Data = EncryptStoredRegistration(finalString, item);
                                    item.UpdatedOn = DateTime.Now;
                                    dbContext.Registrations.Update(item).State = EntityState.Modified;
                                    dbContext.SaveChanges();
                                    RefreshAuthorizationCache();

                                    LoggingExtension.LogApplication(logger, "RegistrationService | Registration Validated", "Background", null, null, 0, null, 55);
                                }
                                else
                                {
                                    // Grace period: a failed online check between day 30 and day
                                    // 33 changes nothing, and the next call retries. At 34 days
                                    // the record becomes Inactive. It keeps its old date, so it
                                    // stays due and can go Active again on the next successful
                                    // response.
                                    if (lastCheckDate.AddDays(33) <= DateTime.Now)
                                    {
                                        var DecryptedString = DecryptStoredRegistration(item).Split("!|!");
                                        var finalString = string.Join("!|!", new object[]
                                        {
                                            mappedItem.CompanyId,
                                            mappedItem.Key,
                                            mappedItem.FirstName,
                                            mappedItem.LastName,
                                            mappedItem.Email,
                                            mappedItem.Password,
                                            DecryptedString[6],
                                            "Inactive",
                                            DecryptedString[8],
                                            "False"
                                        });
                                        item.IsRegistered = true;
                                        item.Data = EncryptStoredRegistration(finalString, item);
                                        item.UpdatedOn = DateTime.Now;
                                        dbContext.Registrations.Update(item).State = EntityState.Modified;
                                        dbContext.SaveChanges();

                                        RefreshAuthorizationCache();

                                        LoggingExtension.LogApplication(logger, "RegistrationService | Registration not valid: " + responseString, "Background", null, null, 0, null, 56);
                                    }
                                }

                                
                                // Usage is reported after every online check, whatever its
                                // outcome. It carries company and unique IDs, version, current
                                // time and the number of user rows.
                                var wrinfo = new WRInfo();
                                wrinfo.CompanyID = model.CompanyID;
                                
                                wrinfo.UniqueID = model.UniqueID;
                                wrinfo.Ver = model.Ver;
                                wrinfo.LastActivityDate = DateTime.Now;
                                // Counts every row in the Users table, with no filtering.
                                wrinfo.Users = dbContext.Users.Count();

                                // A second client is used for the usage post. An exception from
                                // this post also falls into the catch below, after any status
                                // change above has already been saved.
                                client = new HttpClient();

                                content = new StringContent(JsonConvert.SerializeObject(wrinfo, Formatting.Indented), Encoding.UTF8, "application/json");

                                response = client.PostAsync(licensingServiceOptions.GetEndpoint("UpdateWRUsers"), content).GetAwaiter().GetResult();
                                responseString = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();


                            }
                            catch (Exception ex)
                            {
                                LoggingExtension.LogApplication(logger, "Error : RegistrationService | Error Checking Registration:" + ex.Message, "Background", null, null, 0, null, 52);
                                throw;
                            }
                        }
                        
                        // Returns the date read before the check, not the time of a successful
                        // check made just now.
                        return lastCheckDate;
                    }
                }
 
            }catch(Exception ex)
            {
                // Logs every failure in this method, including ones already logged by the inner
                // catch, then rethrows.
                LoggingExtension.LogApplication(logger, "Error : RegistrationService | Error Checking Registration:" + ex.Message, "Background", null, null, 0, null, 53);
                throw;
            }

            // Reached when no row exists or no check was due.
            return lastCheckDate;
        }

        #region Private Methods
        /// <summary>
        /// Map to View Model 
        /// </summary>
        /// <param name="viewModel"></param>
        /// <param name="registration"></param>
        /// <returns></returns>
        private RegistrationViewModel MapItems(RegistrationViewModel viewModel, Registration registration)
        {
            // DecryptStoredRegistration returns text with no "!|!" on failure, so the split has
            // one element, and the guard leaves the view model's decrypted fields unset. Field 0
            // must parse as an Int32. A record with two to six fields would throw on the higher
            // indices.
            var DecryptedString = DecryptStoredRegistration(registration).Split("!|!");
            if (DecryptedString.Length > 1)
            {
                viewModel.CompanyId = Convert.ToInt32(DecryptedString[0]);
                viewModel.Key = DecryptedString[1];
                viewModel.FirstName = DecryptedString[2];
                viewModel.LastName = DecryptedString[3];
                viewModel.Email = DecryptedString[4];
                viewModel.Password = DecryptedString[5];
                viewModel.UniqueID = DecryptedString[6];
            }
            return viewModel;
        } 

        /// <summary>
        /// Returns last time check into SAAS Server
        /// </summary>
        /// <param name="registration"></param>
        public string GetLastCheckDate(Registration registration)
        {
            // Index 8 is returned as raw text and parsed by the caller. It is null when the record
            // cannot be decrypted.
            var DecryptedString = DecryptStoredRegistration(registration).Split("!|!");
            if (DecryptedString.Length > 1)
            {
                return DecryptedString[8];
            }
            return null;
        }

        /// <summary>
        /// Returns if Registration is Offline
        /// </summary>
        /// <param name="registration">Entity Object</param>
        public bool GetIsOffline(Registration registration)
        {
            var DecryptedString = DecryptStoredRegistration(registration).Split("!|!");
            // The offline flag is the tenth field, and shorter records count as online.
            // Convert.ToBoolean accepts "True"/"False" in any case, matching how bool values and
            // the literals are written into the record.
            if (DecryptedString.Length > 9)
            {
                return Convert.ToBoolean(DecryptedString[9]);
            }
            return false;
        }

        /// <summary>
        /// Returns the stored registration status
        /// </summary>
        /// <param name="registration"></param>
        public string GetStatus(Registration registration)
        {
            // Index 7 holds one of the status strings written by this class: "Active" or
            // "Inactive" in the shown paths.
            var DecryptedString = DecryptStoredRegistration(registration).Split("!|!");
            if (DecryptedString.Length > 1)
            {
                return DecryptedString[7];
            }
            return null;
        }

        /// <summary>
        /// Creates or updates the non-tenant registration. A new row starts Inactive, with its last
        /// check date set 60 days back so the next CheckRegistration finds it overdue. The uniqueID
        /// argument is used only on creation, and the stored offline flag comes from
        /// registration.IsOffline.
        /// </summary>
        public void UpdateRegistration(RegistrationViewModel registration, string userId, string uniqueID, bool IsOffline)
        {
            var item = dbContext.Registrations.FirstOrDefault(r => r.IsTenant == false);
            try
            {
                if (item == null)
                {
                    // The row must be inserted before encrypting, because its generated Id binds
                    // the ciphertext. The transaction undoes that Data-less insert if encryption
                    // or the second save throws before Commit.
                    using (var transaction = dbContext.Database.BeginTransaction())
                    {

                        var finalString = string.Join("!|!", new object[]
                        {
                            registration.CompanyId,
                            registration.Key,
                            registration.FirstName,
                            registration.LastName,
                            registration.Email,
                            registration.Password,
                            uniqueID,
                            "Inactive",
                            DateTime.Now.AddDays(-60),
                            registration.IsOffline
                        });

                        // IsRegistered is set true even though the status field starts Inactive.
                        item = new Registration();
                        item.IsRegistered = true;
                        item.Data = null;
                        item.CreatedBy = userId;
                        item.CreatedOn = DateTime.Now;
                        item.IsTenant = false;
                        dbContext.Add(item);
                        dbContext.SaveChanges();
                        // The Id assigned by the first SaveChanges now exists and becomes the
                        // encryption owner ID, followed by a second save.
                        item.Data = EncryptStoredRegistration(finalString, item);
                        dbContext.SaveChanges();

                        transaction.Commit();
                        LoggingExtension.LogApplication(logger, "RegistrationService | Registration Successful", "Background", null, null, 0, null, 57);
                    }
                }
                else
                {
                    // Updating needs a decryptable record of at least nine fields. Otherwise the
                    // indexing below throws and is logged and rethrown.
                    var DecryptedString = DecryptStoredRegistration(item)
                        .Split("!|!");

                    // Keeps the stored unique ID, status and last check date, and replaces the
                    // identity fields and the offline flag from the submitted model.
                    var finalString = string.Join("!|!", new object[]
                    {
                        registration.CompanyId,
                        registration.Key,
                        registration.FirstName,
                        registration.LastName,
                        registration.Email,
                        registration.Password,
                        DecryptedString[6],
                        DecryptedString[7],
                        DecryptedString[8],
                        registration.IsOffline
                    });

                    item.IsRegistered = true;
                    item.Data = EncryptStoredRegistration(finalString, item);
                    item.UpdatedBy = userId;
                    item.UpdatedOn = DateTime.Now;
                    dbContext.Registrations.Update(item).State = EntityState.Modified;
                    dbContext.SaveChanges();
                    LoggingExtension.LogApplication(logger, "RegistrationService | Registration Updated", "Background", null, null, 0, null, 58);
                }

                // MigrationProcess runs CheckRegistration when the status is Inactive. A
                // registration just created by this overload is therefore checked against the
                // licensing service, or its offline key, before the cache refresh.
                MigrationProcess();
                RefreshAuthorizationCache();
            }
            catch (Exception ex) {
                LoggingExtension.LogApplication(logger, "Error : RegistrationService | Error During Registration:" + ex.Message, "Background", null, null, 0, null, 59);
                throw;
            }
        }
        /// <summary>
        /// Same as the overload above, except that a new row is created Active with the current
        /// time as its last check date, so the first licensing check waits out the 30-day window.
        /// </summary>
        public void UpdateRegistration(RegistrationViewModel registration, string userId, string uniqueID)
        {

            var item = dbContext.Registrations.FirstOrDefault(r => r.IsTenant == false);
            try
            {
                if (item == null)
                {
                    using (var transaction = dbContext.Database.BeginTransaction())
                    {

                        var finalString = string.Join("!|!", new object[]
                        {
                            registration.CompanyId,
                            registration.Key,
                            registration.FirstName,
                            registration.LastName,
                            registration.Email,
                            registration.Password,
                            uniqueID,
                            "Active",
                            DateTime.Now,
                            registration.IsOffline
                        });

                        item = new Registration();
                        item.IsRegistered = true;
                        item.Data = null;
                        item.CreatedBy = userId;
                        item.CreatedOn = DateTime.Now;
                        item.IsTenant = false;
                        dbContext.Add(item);
                        dbContext.SaveChanges();
                        item.Data = EncryptStoredRegistration(finalString, item);
                        dbContext.SaveChanges();

                        transaction.Commit();
                        LoggingExtension.LogApplication(logger, "RegistrationService | Registration Successful", "Background", null, null, 0, null, 57);
                    }
                }
                else
                {
                    var DecryptedString = DecryptStoredRegistration(item)
                        .Split("!|!");

                    var finalString = string.Join("!|!", new object[]
                    {
                        registration.CompanyId,
                        registration.Key,
                        registration.FirstName,
                        registration.LastName,
                        registration.Email,
                        registration.Password,
                        DecryptedString[6],
                        DecryptedString[7],
                        DecryptedString[8],
                        registration.IsOffline
                    });

                    item.IsRegistered = true;
                    item.Data = EncryptStoredRegistration(finalString, item);
                    item.UpdatedBy = userId;
                    item.UpdatedOn = DateTime.Now;
                    dbContext.Registrations.Update(item).State = EntityState.Modified;
                    dbContext.SaveChanges();
                    LoggingExtension.LogApplication(logger, "RegistrationService | Registration Updated", "Background", null, null, 0, null, 58);
                }

                MigrationProcess();
                RefreshAuthorizationCache();
            }
            catch (Exception ex) {
                LoggingExtension.LogApplication(logger, "Error : RegistrationService | Error During Registration:" + ex.Message, "Background", null, null, 0, null, 59);
                throw;
            }
        }

        /// <summary>
        /// Creates a tenant row from the active registration only when it is the sole registration
        /// row. Once a tenant row exists the count exceeds one, so later calls do nothing.
        /// </summary>
        public void MigrationProcess() 
        {
            // if no Tenants, go ahead and move registration to tentants.  Should only Happen Once
            try
            {
                
                var item = dbContext.Registrations.FirstOrDefault(r => r.IsTenant == false);
                if(item is not null) 
                {
                    // Counts every registration row, tenant or not, before any recheck.
                    var tenantCount = dbContext.Registrations.Count();
                    var status = GetStatus(item);

                    if (status == "Inactive")
                    {
                        // An inactive registration is rechecked first. The row and status are then
                        // reloaded so that a successful check can still lead to migration.
                        CheckRegistration();
                        item = dbContext.Registrations.FirstOrDefault(r => r.IsTenant == false);
                        status = GetStatus(item);
                    }

                    if (tenantCount == 1 && status == "Active" && item.IsRegistered == true)
                    {
                        var mappedItem = new RegistrationViewModel();
                        mappedItem = MapItems(mappedItem, item);

                        var domains = new List<string>();
                        // MailAddress throws a FormatException for an empty or malformed email.
                        // The outer catch logs it and rethrows it to the caller.
                        var mailAddress = new System.Net.Mail.MailAddress(mappedItem.Email);

                        var host = mailAddress.Host;
                        domains.Add(host);
                        // add tenant domains
                        if (authOptions.Value.IsLDAP == true)
                        {
                            // Under LDAP the domain list is the registrant's email host plus the
                            // configured directory domain.
                            domains.Add(adOptions.Value.Domain);
                        }
                        else
                        {
                            // Otherwise the list is replaced by the host of every user email that
                            // contains "@", and the registrant's host is added back. A user email
                            // that contains "@" but is still malformed makes MailAddress throw.
                            domains = managementService.GetUsersAsync().GetAwaiter().GetResult().Where(u => !String.IsNullOrEmpty(u.Email) && u.Email.Contains("@")).Select(um => new System.Net.Mail.MailAddress(um.Email).Host).ToList();
                            domains.Add(host);
                        }
                        // Distinct uses ordinal, case-sensitive comparison, so hosts a.com, b.com,
                        // a.com join to "a.com;b.com" while A.com would stay separate.
                        domains = domains.Distinct().ToList();
                        string domainsString = string.Join(";", domains);

                        // Tenant records use a five-field layout: company ID, key, domain list,
                        // status and unique ID. This differs from the ten-field application record
                        // that the index readers above expect.
                        var finalString = string.Join("!|!", new object[]
                        {
                            mappedItem.CompanyId,
                            mappedItem.Key,
                            domainsString,
                            "Active",
                            mappedItem.UniqueID
                        });

                        var tenant = new Registration();
                        tenant.IsRegistered = true;
                        tenant.CreatedBy = "Migration Process";
                        tenant.CreatedOn = DateTime.Now;
                        tenant.IsTenant = true;
                        tenant.Data = null;

                        // Same insert-then-encrypt pattern as registration creation. Here the
                        // tenant's own Id and the tenant purpose bind the ciphertext.
                        using (var transaction = dbContext.Database.BeginTransaction())
                        {
                            dbContext.Add(tenant);
                            dbContext.SaveChanges();

                            tenant.Data = EncryptStoredRegistration(finalString, tenant);
                            dbContext.SaveChanges();

                            transaction.Commit();
                            // The cache is refreshed after the commit and before the licensing
                            // service is told, so a failed notification does not undo or hide the
                            // new tenant.
                            RefreshAuthorizationCache();
                            //update product key and unique id as well
                            var UpdatedConnection = new UpdateTenant()
                            {
                                CompanyID = mappedItem.CompanyId.ToString(),
                                Ver = typeof(RegistrationService).Assembly.GetName().Version.ToString(),
                                UniqueID = mappedItem.UniqueID,
                                MasterUniqueID = mappedItem.UniqueID,
                                Domains = domainsString,
                                IsTenant = false
                            };

                            // Only online registrations notify the licensing service. Failures
                            // there are logged and swallowed, and the committed tenant row stays.
                            if (GetIsOffline(item) == false)
                            {
                                try
                                {
                                    var client = new HttpClient();
                                    var content = new StringContent(JsonConvert.SerializeObject(UpdatedConnection, Formatting.Indented), Encoding.UTF8, "application/json");
                                    var response = client.PostAsync(licensingServiceOptions.GetEndpoint("UpdateWRTenant"), content).GetAwaiter().GetResult();

                                    var responseString = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                                    LoggingExtension.LogApplication(logger, "RegistrationTenantsService | Updating Tenant information (Migration Process)", "Background", null, null, 0, null, 58);
                                }
                                catch (Exception ex)
                                {
                                    LoggingExtension.LogApplication(logger, "RegistrationTenantsService | Error updating Tenant information (Migration Process) : " + ex.Message, "Background", "Error", null, 0, null, 379);
                                }
                            }
                        }
                        
                    }
                }
            }
            catch (Exception ex) {
                LoggingExtension.LogApplication(logger, "Error : RegistrationService | Error During Registration Migration:" + ex.Message, "Background", "Error", null, 0, null, 381);
                throw;
            }
        }

        /// <summary>
        /// Ciphertext decrypts only with the same passphrase, the same purpose (tenant or
        /// application) and the same row Id. Moving Data to another row or flipping IsTenant makes
        /// it fail.
        /// </summary>
        private string DecryptStoredRegistration(Registration registration)
        {
            var result = atRestEncryptionService.Decrypt(
                registration.Data,
                registrationKey,
                registration.IsTenant ? EncryptionPurpose.TenantRegistration : EncryptionPurpose.ApplicationRegistration,
                registration.Id.ToString());

            // On failure the sentinel text is returned instead of throwing. It contains no "!|!",
            // which the Length guards in the readers rely on.
            return result.Succeeded ? result.Plaintext : "Incorrect Key";
        }

        /// <summary>
        /// Blocks until the asynchronous refresh completes, and lets its exceptions propagate to
        /// the caller.
        /// </summary>
        private void RefreshAuthorizationCache()
        {
            authorizationCache.RefreshAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Uses the same purpose and owner binding as DecryptStoredRegistration, so a row can read
        /// back only what was written for it.
        /// </summary>
        private string EncryptStoredRegistration(string plaintext, Registration registration)
        {
            var purpose = registration.IsTenant ? EncryptionPurpose.TenantRegistration : EncryptionPurpose.ApplicationRegistration;
            var ownerId = registration.Id.ToString();
            var encrypted = atRestEncryptionService.Encrypt(plaintext, registrationKey, purpose, ownerId);
            // Round-trip check: the new ciphertext is decrypted straight away and compared
            // ordinally with the input. A mismatch throws before any caller assigns Data or saves,
            // so unreadable data is never persisted.
            var verify = atRestEncryptionService.Decrypt(encrypted, registrationKey, purpose, ownerId);
            if (!verify.Succeeded || !string.Equals(verify.Plaintext, plaintext, StringComparison.Ordinal))
                throw new InvalidOperationException("At-rest encryption verification failed.");
            return encrypted;
        }
        #endregion

    }
}
