namespace NorvaVel.Reports.Web.Extensions.CustomerModules;

/// <summary>
/// Configures customer-extension discovery and isolation.
/// </summary>
public sealed class ExtensionHostOptions
{
    /// <summary>Configuration section name.</summary>
    public const string SectionName = "Extensions";
    /// <summary>Gets or sets whether unsigned packages are accepted in development.</summary>
    public bool AllowUnsignedPackagesInDevelopment { get; set; }
    /// <summary>Gets or sets whether modules without entitlements may run in development.</summary>
    public bool AllowUnentitledModulesInDevelopment { get; set; }
    /// <summary>Gets or sets whether extension discovery is enabled.</summary>
    public bool Enabled { get; set; } = true;
    /// <summary>Gets or sets the content-root-relative extension package directory.</summary>
    public string RootPath { get; set; } = "CustomerExtensions";
    /// <summary>Gets or sets the content-root-relative signed entitlement document.</summary>
    public string EntitlementPath { get; set; } = "CustomerExtensions/entitlements.json";
    /// <summary>Gets or sets the content-root-relative marketplace trust document used to verify entitlement grants.</summary>
    public string MarketplaceTrustPath { get; set; } = "CustomerExtensions/marketplace-trust.json";
    /// <summary>Gets or sets the content-root-relative package staging directory.</summary>
    public string StagingPath { get; set; } = "CustomerExtensionsStaging";
    /// <summary>Gets or sets the content-root-relative archived-version directory.</summary>
    public string ArchivePath { get; set; } = "CustomerExtensionsArchive";
    /// <summary>Gets or sets the maximum accepted zip package size in bytes.</summary>
    public long MaximumPackageBytes { get; set; } = 500L * 1024 * 1024;
    /// <summary>Gets or sets SHA-1 thumbprints of phase-one development signers.</summary>
    public List<string> TrustedSignerThumbprints { get; set; } = [];
    /// <summary>Gets or sets the maximum rows returned by one extension query.</summary>
    public int QueryMaximumRows { get; set; } = int.MaxValue;
    /// <summary>Gets or sets the database command timeout in seconds.</summary>
    public int DatabaseCommandTimeoutSeconds { get; set; } = 60;
    /// <summary>Gets or sets the background job polling interval in seconds.</summary>
    public int JobPollingSeconds { get; set; } = 30;
    /// <summary>Gets or sets module-specific local connections and enablement.</summary>
    public Dictionary<string, ExtensionModuleOptions> Modules { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Configures one installed customer-extension module.
/// </summary>
public sealed class ExtensionModuleOptions
{
    /// <summary>Gets or sets whether the module is locally enabled.</summary>
    public bool Enabled { get; set; } = true;
    /// <summary>Gets or sets named local database connections required by the module.</summary>
    public Dictionary<string, string> Connections { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Gets development-only entitlements.</summary>
    public DevelopmentExtensionOptions? Development { get; set; }
}

/// <summary>
/// Configures explicitly enabled development-only extension entitlements.
/// </summary>
public sealed class DevelopmentExtensionOptions
{
    /// <summary>Gets or sets whether invalid-entitlement development mode is enabled.</summary>
    public bool Enabled { get; set; }
    /// <summary>Gets or sets the explicitly trusted development certificate thumbprint.</summary>
    public string SignerThumbprint { get; set; } = string.Empty;
    /// <summary>Gets or sets the signed development entitlement document.</summary>
    public string EntitlementPath { get; set; } = string.Empty;
}
