/*
 * Mutable data shapes for a signed extension entitlement and the catalog that comes with it. The
 * envelope carries the payload, certificate and signature as strings, plus an optional trust
 * bundle. The document lists per-extension grants with optional version bounds and expiry, and
 * catalog entries describing installable packages. All string properties that are not nullable
 * start empty and all lists start empty, so a freshly constructed object never holds null in them.
 */
namespace NorvaVel.Reports.Web.Extensions.CustomerModules;

public sealed class ExtensionEntitlementEnvelope
{
    public string Payload { get; set; } = string.Empty;
    public string Certificate { get; set; } = string.Empty;
    public string Signature { get; set; } = string.Empty;
    public ExtensionMarketplaceTrustEnvelope? TrustBundle { get; set; }
}

public sealed class ExtensionEntitlementDocument
{
    /// <summary>
    /// Defaults to 1 when a value is not assigned.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;
    public string CompanyId { get; set; } = string.Empty;
    public string? InstallationId { get; set; }
    public DateTimeOffset IssuedAtUtc { get; set; }
    public DateTimeOffset? RefreshAfterUtc { get; set; }
    /// <summary>
    /// Nullable, so a document can omit an overall expiry, separately from each grant's own
    /// ExpiresAtUtc.
    /// </summary>
    public DateTimeOffset? ExpiresAtUtc { get; set; }
    public List<ExtensionEntitlement> Extensions { get; set; } = new();
    public List<ExtensionEntitlementCatalogItem> Catalog { get; set; } = new();
}

public sealed class ExtensionEntitlement
{
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// Both version bounds are nullable, so a grant may leave either end open.
    /// </summary>
    public string? MinimumVersion { get; set; }
    public string? MaximumVersionExclusive { get; set; }
    public DateTimeOffset? ExpiresAtUtc { get; set; }
}

public sealed class ExtensionEntitlementCatalogItem
{
    public string Id { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Publisher { get; set; } = string.Empty;
    public string MinimumHostVersion { get; set; } = string.Empty;
    public string? MaximumHostVersionExclusive { get; set; }
    public List<string> SupportedDatabaseProviders { get; set; } = new();
    /// <summary>
    /// A long, so package sizes above the int range are representable.
    /// </summary>
    public long PackageSize { get; set; }
    public string PackageSha256 { get; set; } = string.Empty;
    public string PackageSignerThumbprint { get; set; } = string.Empty;
    public string? IconUrl { get; set; }
    public string? ReleaseNotes { get; set; }
}
