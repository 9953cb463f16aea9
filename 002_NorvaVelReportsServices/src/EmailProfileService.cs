/*
 * Stores one email delivery profile, encrypted, in the EmailProfiles table and reads it back.
 * EmailProfileCodec turns a profile into text joined by a fixed separator. The SMTP fields come
 * first and a Base64 JSON block with the transport and Graph credentials comes last. The codec
 * wraps that text in at-rest encryption tied to the row id. EmailProfileService works on whatever
 * row FirstOrDefault returns, with a key built from the registration settings, and an update must
 * decrypt the stored data before it writes new data.
 */
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Database.Entities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Text;

namespace NorvaVel.Reports.Services
{
    internal static class EmailProfileCodec
    {
        /// <summary>
        /// Values are split back on this exact sequence with no escaping, so a profile field that
        /// contains it would shift every later position when read.
        /// </summary>
        private const string Separator = "!|!";
        /// <summary>
        /// Marks the seventh field as the JSON block; Deserialize ignores a seventh field that
        /// lacks this prefix and keeps the model's default transport.
        /// </summary>
        private const string ExtensionPrefix = "email-v1:";
        internal static string Serialize(EmailProfileViewModel profile)
        {
            // Transport is stored as its enum name, and null Graph values become JSON nulls, which
            // ReadString later turns back into null.
            var extension = new JObject
            {
                [nameof(EmailProfileViewModel.Transport)] = profile.Transport.ToString(),
                [nameof(EmailProfileViewModel.GraphTenantId)] = profile.GraphTenantId,
                [nameof(EmailProfileViewModel.GraphClientId)] = profile.GraphClientId,
                [nameof(EmailProfileViewModel.GraphClientSecret)] = profile.GraphClientSecret
            };
            // Deserialize reads positions 0 to 5 by index, so this order is fixed; EnableSSL is
            // written by ToString as "True" or "False", which bool.TryParse accepts.
            return string.Join(Separator,
            [
                profile.SmtpServer,
                profile.SmtpPassword,
                profile.SmtpLogin,
                profile.FromEmail,
                profile.Port,
                profile.EnableSSL,
                ExtensionPrefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(extension.ToString(Newtonsoft.Json.Formatting.None)))
            ]);
        }

        internal static EmailProfileViewModel Deserialize(string plaintext, int id)
        {
            // Null plaintext becomes an empty string, which splits into a single element and so
            // fails the length check below.
            var values = (plaintext ?? string.Empty).Split(Separator, StringSplitOptions.None);
            // Fewer than six fields, or a non-boolean at index 5, throws rather than returning a
            // partial profile.
            if (values.Length < 6 || !bool.TryParse(values[5], out var enableSsl))
                throw new InvalidOperationException("The saved email profile is invalid. Restore a valid profile before updating it.");

            var profile = new EmailProfileViewModel
            {
                Id = id,
                SmtpServer = values[0],
                SmtpPassword = values[1],
                SmtpLogin = values[2],
                FromEmail = values[3],
                Port = values[4],
                EnableSSL = enableSsl
            };
            // Text with only six fields, or a seventh field without the prefix, is still accepted
            // as a plain SMTP profile.
            if (values.Length < 7 || !values[6].StartsWith(ExtensionPrefix, StringComparison.Ordinal))
                return profile;

            try
            {
                var extension = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(values[6][ExtensionPrefix.Length..])));
                // Graph is chosen only for a string value equal to "MicrosoftGraph", ignoring case
                // and surrounding spaces. A missing value, a non-string value or any other text
                // gives Smtp.
                profile.Transport = string.Equals(ReadString(extension, nameof(EmailProfileViewModel.Transport))?.Trim(), nameof(EmailTransport.MicrosoftGraph), StringComparison.OrdinalIgnoreCase) ? EmailTransport.MicrosoftGraph : EmailTransport.Smtp;
                profile.GraphTenantId = ReadString(extension, nameof(EmailProfileViewModel.GraphTenantId));
                profile.GraphClientId = ReadString(extension, nameof(EmailProfileViewModel.GraphClientId));
                profile.GraphClientSecret = ReadString(extension, nameof(EmailProfileViewModel.GraphClientSecret));
            }
            catch (Exception extensionEx) when (extensionEx is FormatException or Newtonsoft.Json.JsonException)
            {
                // Bad Base64 or bad JSON does not fail the read: the parse throws before any Graph
                // field is assigned, so the SMTP fields are kept and the transport falls back to
                // Smtp.
                profile.Transport = EmailTransport.Smtp;
            }
            return profile;
        }

        /// <summary>
        /// Returns null for a missing name or for any non-string token, such as a number or a JSON
        /// null.
        /// </summary>
        private static string ReadString(JObject value, string name) => value[name]?.Type == JTokenType.String ? value[name].Value<string>() : null;

        internal static EmailProfileViewModel ReadProtected(string data, int id, string key, IAtRestEncryptionService encryption)
        {
            // Uses the same purpose and the same id string as WriteProtected, so the stored data
            // is read with the id of the row it was written for.
            var result = encryption.Decrypt(data, key, EncryptionPurpose.EmailProfile, id.ToString());
            if (!result.Succeeded)
                throw new InvalidOperationException("The saved email profile could not be decrypted. Check the registration/encryption settings or restore a valid profile; the saved profile has not been changed.");
            return Deserialize(result.Plaintext, id);
        }

        internal static string WriteProtected(EmailProfileViewModel profile, int id, string key, IAtRestEncryptionService encryption)
        {
            var plaintext = Serialize(profile);
            var encrypted = encryption.Encrypt(plaintext, key, EncryptionPurpose.EmailProfile, id.ToString());
            // Round-trip check: the new ciphertext is decrypted again and compared ordinally with
            // the plaintext, so a broken key or service throws here and the caller never stores
            // data it can't read.
            var verification = encryption.Decrypt(encrypted, key, EncryptionPurpose.EmailProfile, id.ToString());
            if (!verification.Succeeded || !string.Equals(verification.Plaintext, plaintext, StringComparison.Ordinal))
                throw new InvalidOperationException("Email profile encryption verification failed; the saved profile has not been changed.");
            return encrypted;
        }
    }

    public class EmailProfileService : IEmailProfileService
    {
        private readonly WebReportsDatabaseContext dbContext;
        private readonly ILogger<EmailProfileService> logger;
        private readonly IEncryptionService encryptionService;
        private readonly IAtRestEncryptionService atRestEncryptionService;
        private readonly IConfiguration configuration;
        private readonly string registrationKey;
        public EmailProfileService(WebReportsDatabaseContext dbContext, IEncryptionService encryptionService, IAtRestEncryptionService atRestEncryptionService, IConfiguration configuration, ILogger<EmailProfileService> logger)
        {
            this.dbContext = dbContext;
            this.logger = logger;
            this.encryptionService = encryptionService;
            this.atRestEncryptionService = atRestEncryptionService;
            this.configuration = configuration;

            // Concatenates the company ID and the license key; a missing setting is null and adds
            // nothing to the key.
            registrationKey = configuration.GetSection("Registration").GetSection("CompanyID").Value
                + configuration.GetSection("Registration").GetSection("LicenseKey").Value;
        }
        public EmailProfileViewModel GetEmailProfile()
        {
            // Only the first row is used. With no row the method returns null, which
            // EmailSender.Deliver turns into a missing-profile error.
            var dbEmailProfile = dbContext.EmailProfiles.FirstOrDefault();
            if (dbEmailProfile == null) return null;

            // Decryption or format failures propagate as InvalidOperationException; ViewMessage is
            // set only after a successful read.
            var profile = EmailProfileCodec.ReadProtected(dbEmailProfile.Data, dbEmailProfile.Id, registrationKey, atRestEncryptionService);
            profile.ViewMessage = "Profile is registered";
            return profile;
        }
        public void UpdateEmailProfile(EmailProfileViewModel profile)
        {
            var dbEmailProfile = dbContext.EmailProfiles.FirstOrDefault();
            try
            {
                // A new row is saved with null Data first, so that its id is known before the
                // encryption binds to it. Data is then written in the same transaction, and if
                // encryption or the second save throws, the transaction is disposed without
                // Commit.
                if (dbEmailProfile == null)
                {
                    using (var transaction = dbContext.Database.BeginTransaction())
                    {
                        dbEmailProfile = new EmailProfile { Id = profile.Id, Data = null };
                        dbContext.EmailProfiles.Add(dbEmailProfile);
                        dbContext.SaveChanges();
                        // Uses the entity's id after the first SaveChanges, so the encryption
                        // context matches the id the row was actually stored with.
                        dbEmailProfile.Data = EmailProfileCodec.WriteProtected(profile, dbEmailProfile.Id, registrationKey, atRestEncryptionService);
                        dbContext.SaveChanges();
                        transaction.Commit();
                    }
                }
                else
                {
                    // Refuse to overwrite credentials that cannot be proven to be decryptable by the configured key.
                    EmailProfileCodec.ReadProtected(dbEmailProfile.Data, dbEmailProfile.Id, registrationKey, atRestEncryptionService);
                    dbEmailProfile.Data = EmailProfileCodec.WriteProtected(profile, dbEmailProfile.Id, registrationKey, atRestEncryptionService);
                    dbContext.EmailProfiles.Update(dbEmailProfile).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
                    dbContext.SaveChanges();
                }

            }
            catch (Exception ex)
            {
                // Logs the error and rethrows the original exception, so callers still see the
                // decrypt and verify messages raised by the codec.
                this.logger.LogApplication(ex, "Error : EmailProfileService | " + ex.Message, new LogAction { ApplicationType = "Executions", ErrorType = "Error" });
                throw;
            }
        }
        public bool Exists()
        {
            // True when any row exists, even if that row would not decrypt.
            return dbContext.EmailProfiles.Any();

        }
    }
}
