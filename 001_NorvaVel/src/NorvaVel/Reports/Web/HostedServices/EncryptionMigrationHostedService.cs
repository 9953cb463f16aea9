/*
 * Once at startup, walks every stored encrypted value (registrations, connection profiles, private
 * connections, email profiles, one API setting and, when enabled, user defined field values)
 * through a local Rewrite function backed by the at-rest encryption service. All rows are tracked
 * by one scoped database context and persisted by a single SaveChanges at the end. The work runs
 * on the thread pool in its own scope, and any exception is logged and ends the pass without retry
 * until the next start.
 */
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Web.Utilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace NorvaVel.Reports.Web.HostedServices;

/// <summary>
/// Once at start, while Encryption:WriteVersion2 is on (the default), rewrites the stored values
/// that still decrypt only in the legacy format into the authenticated wr2 format, with the key,
/// purpose and context each owning service reads them with. A value that does not decrypt, or
/// whose rewrite does not read back, is left as it is.
/// </summary>
public sealed class EncryptionMigrationHostedService : BackgroundService
{
    private readonly IServiceScopeFactory scopeFactory;
    private readonly IConfiguration configuration;
    private readonly ILogger<EncryptionMigrationHostedService> logger;

    public EncryptionMigrationHostedService(IServiceScopeFactory scopeFactory, IConfiguration configuration, ILogger<EncryptionMigrationHostedService> logger)
    {
        this.scopeFactory = scopeFactory;
        this.configuration = configuration;
        this.logger = logger;
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A missing key reads as true, so the migration runs unless the setting is explicitly
        // false; returning a completed task just ends this service.
        if (!configuration.GetValue("Encryption:WriteVersion2", true))
            return Task.CompletedTask;

        // ExecuteAsync itself never awaits, so without Task.Run the whole migration would run
        // synchronously inside host startup; the token only stops it from starting if already
        // cancelled.
        return Task.Run(() =>
        {
            try
            {
                using IServiceScope scope = scopeFactory.CreateScope();
                // Resolved from a fresh scope because this service is a singleton while the
                // context is scoped.
                var dbContext = scope.ServiceProvider.GetRequiredService<WebReportsDatabaseContext>();
                var encryption = scope.ServiceProvider.GetRequiredService<IAtRestEncryptionService>();
                // RegistrationService keys registrations with LicenseKey + CompanyID; the other
                // services use CompanyID + LicenseKey.
                string companyId = configuration["Registration:CompanyID"], licenseKey = configuration["Registration:LicenseKey"];
                // With CompanyID "C1" and LicenseKey "L9", registrationKey is "L9C1" and dataKey
                // is "C1L9".
                string registrationKey = licenseKey + companyId, dataKey = companyId + licenseKey;
                int rewritten = 0;

                // Re-encrypts only after a successful legacy decrypt, then decrypts the new text
                // and compares plaintexts, so a value that would no longer read back is never
                // written; rewritten counts only accepted upgrades.
                string Rewrite(string value, string passphrase, EncryptionPurpose purpose, string context)
                {
                    var current = encryption.Decrypt(value, passphrase, purpose, context);
                    if (!current.Succeeded || !current.WasLegacy)
                        return value;
                    var upgraded = encryption.Encrypt(current.Plaintext, passphrase, purpose, context);
                    var check = encryption.Decrypt(upgraded, passphrase, purpose, context);
                    if (!check.Succeeded || check.WasLegacy || check.Plaintext != current.Plaintext)
                        return value;
                    rewritten++;
                    return upgraded;
                }

                // The row id is the context, binding each ciphertext to its row; IsTenant selects
                // the purpose.
                foreach (var registration in dbContext.Registrations)
                    registration.Data = Rewrite(registration.Data, registrationKey, registration.IsTenant ? EncryptionPurpose.TenantRegistration : EncryptionPurpose.ApplicationRegistration, registration.Id.ToString());
                foreach (var profile in dbContext.ConnectionProfiles)
                    profile.Data = Rewrite(profile.Data, dataKey, EncryptionPurpose.ConnectionProfile, profile.ConnectionProfileId.ToString());
                // The context joins both ids, e.g. profile 7 and user "u1" give "7|u1".
                foreach (var connection in dbContext.ConnectionPrivate)
                    connection.Data = Rewrite(connection.Data, dataKey, EncryptionPurpose.ConnectionPrivate, $"{connection.ConnectionProfileId}|{connection.UserId}");
                foreach (var emailProfile in dbContext.EmailProfiles)
                    emailProfile.Data = Rewrite(emailProfile.Data, dataKey, EncryptionPurpose.EmailProfile, emailProfile.Id.ToString());
                // A blank key is stored as it is (ApiSettingsSecretProtector.Protect).
                foreach (var setting in dbContext.Configurations.Where(c => c.Section == "APISettings" && c.Name == "Beltalor_APIKey" && c.Value != ""))
                    setting.Value = Rewrite(setting.Value, dataKey, EncryptionPurpose.ConfigurationSecret, ApiSettingsSecretProtector.Context);
                // User defined field values are encrypted only while EncryptUDFs is on
                // (DefinedFieldService); otherwise they are plain text.
                if (configuration.GetValue<bool>("EncryptUDFs"))
                {
                    // Each value has its own passphrase: user "u1", dataKey "C1L9" and field 3
                    // give "u1C1L93".
                    foreach (var value in dbContext.UserDefinedFields)
                        value.Value = Rewrite(value.Value, $"{value.UserId}{dataKey}{value.DefinedFieldId}", EncryptionPurpose.UserDefinedField, $"{value.DefinedFieldId}|{value.UserId}");
                }

                // Reached only if every query and Rewrite succeeded; an earlier exception skips
                // saving, so no partial pass is stored.
                dbContext.SaveChanges();
                if (rewritten > 0)
                    logger.LogApplication($"EncryptionMigrationHostedService | {rewritten} stored values rewritten in the wr2 format.", "Background");
            }
            catch (Exception ex)
            {
                // Failures are logged as background errors; the service then ends.
                logger.LogApplication(ex, "Error (EncryptionMigrationHostedService): " + ex.Message,
                    new LogAction { ApplicationType = "Background", ErrorType = "Error" });
            }
        }, stoppingToken);
    }
}
