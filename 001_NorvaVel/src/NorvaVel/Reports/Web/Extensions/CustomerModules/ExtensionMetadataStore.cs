using System.Text.Json;
using NorvaVel.Reports.Database;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace NorvaVel.Reports.Web.Extensions.CustomerModules;

/// <summary>
/// Extension licensing metadata kept in the Configurations table (section ExtensionLicensing).
/// </summary>
public static class ExtensionMetadataStore
{
    internal const string Section = "ExtensionLicensing";
    internal const string TrustName = "SignedMarketplaceTrustSnapshot";
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Verifies the stored marketplace trust bundle; without one, the trust file is read.
    /// </summary>
    public static ExtensionMarketplaceTrustSnapshot LoadTrust(
        WebReportsDatabaseContext database, string contentRoot, ExtensionHostOptions options, DateTimeOffset now)
    {
        var stored = Find(database, TrustName)?.Value;
        if (string.IsNullOrWhiteSpace(stored))
            return ExtensionMarketplaceTrustSnapshot.Load(contentRoot, options, now);
        try
        {
            return ExtensionMarketplaceTrustSnapshot.Verify(
                JsonSerializer.Deserialize<ExtensionMarketplaceTrustEnvelope>(stored, JsonOptions), now, 0);
        }
        catch (JsonException ex)
        {
            return ExtensionMarketplaceTrustSnapshot.Invalid("The stored marketplace trust bundle could not be read: " + ex.Message);
        }
    }

    /// <summary>
    /// The stored entitlement cache is encrypted with the registration and is read by
    /// ExtensionEntitlementService after the registration check; at startup only the signed local
    /// entitlement document (the company-bound development form) is read, and only in Development.
    /// </summary>
    public static ExtensionEntitlementSnapshot LoadLegacyEntitlements(
        WebReportsDatabaseContext database,
        string contentRoot,
        ExtensionHostOptions options,
        IConfiguration configuration,
        Microsoft.AspNetCore.Hosting.IWebHostEnvironment environment)
        => environment.IsDevelopment()
            ? ExtensionEntitlementSnapshot.Load(options, configuration, environment, contentRoot)
            : ExtensionEntitlementSnapshot.Invalid("Extension entitlements are loaded from the encrypted cache after the registration check.");

    /// <summary>Adds or updates the row; the caller saves.</summary>
    public static void Stage(WebReportsDatabaseContext database, string key, string json)
    {
        var row = Find(database, key);
        if (row is null)
            database.Configurations.Add(new Database.Entities.Configuration { Section = Section, Name = key, Value = json });
        else
            row.Value = json;
    }

    private static Database.Entities.Configuration? Find(WebReportsDatabaseContext database, string key)
        => database.Configurations
            .Where(item => item.Section == Section && item.Name == key)
            .OrderByDescending(item => item.Id)
            .FirstOrDefault();
}
