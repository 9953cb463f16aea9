/*
 * Runs at startup to find, verify and register extension packages. Configure binds the
 * "Extensions" options, loads marketplace trust and entitlement snapshots from the database when a
 * factory supplies one and from the content root otherwise, applies pending package changes, and
 * then turns each folder under the extension root into a descriptor. DiscoverPackage checks, in
 * order, the signature, the manifest, the development-signer limits, manifest validation and
 * whether the module is enabled, and then loads the entry assembly; it stops at the first failure
 * and sets the matching status. After that, duplicate IDs are failed, and each validated package
 * configures its services and adds its assembly to the returned application parts. A failure
 * inside one package is logged and recorded on its descriptor, so the other packages still load.
 */
using System.Reflection;
using System.Text.Json;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Extensibility;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace NorvaVel.Reports.Web.Extensions.CustomerModules;

/// <summary>
/// The internal constructor means only the bootstrapper creates this result.
/// </summary>
public sealed class ExtensionBootstrapResult
{
    internal ExtensionBootstrapResult(
        ExtensionCatalog catalog,
        IReadOnlyList<Assembly> applicationPartAssemblies)
    {
        Catalog = catalog;
        ApplicationPartAssemblies = applicationPartAssemblies;
    }

    public ExtensionCatalog Catalog { get; }
    /// <summary>
    /// Holds only the assemblies of packages whose ConfigureServices call succeeded.
    /// </summary>
    public IReadOnlyList<Assembly> ApplicationPartAssemblies { get; }
}

public static class WebReportsExtensionBootstrapper
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public static ExtensionBootstrapResult Configure(
        IServiceCollection services,
        IConfiguration configuration,
        Microsoft.AspNetCore.Hosting.IWebHostEnvironment environment,
        Version hostVersion,
        Func<WebReportsDatabaseContext?>? createDatabase = null)
    {
        // This local, normalized copy drives the decisions made during Configure.
        var options = configuration.GetSection("Extensions").Get<ExtensionHostOptions>() ?? new ExtensionHostOptions();
        NormalizeOptions(options);
        // The options registration is separate from the local copy, so PostConfigure applies the
        // same normalization for IOptions consumers.
        services.Configure<ExtensionHostOptions>(configuration.GetSection("Extensions"));
        services.PostConfigure<ExtensionHostOptions>(NormalizeOptions);

        // When disabled, an empty catalog and an invalid entitlement accessor are still registered
        // so that services depending on them resolve; no deployment or scanning happens.
        if (!options.Enabled)
        {
            var disabledCatalog = new ExtensionCatalog(Array.Empty<ExtensionDescriptor>());
            services.AddSingleton(disabledCatalog);
            services.AddSingleton(new ExtensionEntitlementSnapshotAccessor(ExtensionEntitlementSnapshot.Invalid("The extension host is disabled.", null), null));
            return new ExtensionBootstrapResult(disabledCatalog, Array.Empty<Assembly>());
        }

        // These start invalid so that any failure below leaves access denied rather than unset.
        var marketplaceTrust = ExtensionMarketplaceTrustSnapshot.Invalid("Marketplace trust is unavailable.");
        var entitlementSnapshot = ExtensionEntitlementSnapshot.Invalid("Extension entitlements are unavailable.", null);
        try
        {
            // With no factory, or a factory that returns null, loading falls back to files; the
            // database is disposed once loading finishes.
            using var database = createDatabase?.Invoke();
            if (database is null)
            {
                marketplaceTrust = ExtensionMarketplaceTrustSnapshot.Load(environment.ContentRootPath, options, DateTimeOffset.UtcNow);
                entitlementSnapshot = ExtensionEntitlementSnapshot.Load(options, configuration, environment, environment.ContentRootPath);
            }
            else
            {
                marketplaceTrust = ExtensionMetadataStore.LoadTrust(database, environment.ContentRootPath, options, DateTimeOffset.UtcNow);
                entitlementSnapshot = ExtensionMetadataStore.LoadLegacyEntitlements(database, environment.ContentRootPath, options, configuration, environment);
            }
        }
        catch (Exception ex)
        {
            // Any exception is logged and startup goes on with the invalid snapshots.
            Log.Warning(ex, "Extension metadata could not be loaded from the application database; extension access may be unavailable.");
        }
        // Outside Development the configured thumbprints are ignored when no marketplace trust
        // document is loaded, and the signer list is empty.
        var trustedSignerThumbprints = marketplaceTrust.Document?.PackageSignerThumbprints
            ?? (environment.IsDevelopment() ? options.TrustedSignerThumbprints : new List<string>());
        var developmentEntitlements = DevelopmentExtensionTrust.Load(options, configuration, environment, environment.ContentRootPath, DateTimeOffset.UtcNow);

        try
        {
            // Pending changes are applied before the scan, so discovery sees the updated folders;
            // other exception types stop Configure.
            ExtensionPackageDeployment.ApplyPendingChanges(
                environment.ContentRootPath,
                options,
                trustedSignerThumbprints,
                environment,
                configuration,
                hostVersion);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Error(ex, "Pending WebReports extension changes could not be applied.");
        }
        var extensionRoot = ExtensionEntitlementSnapshot.ResolveContentPath(environment.ContentRootPath, options.RootPath);
        services.AddSingleton(new ExtensionEntitlementSnapshotAccessor(entitlementSnapshot, developmentEntitlements));

        var descriptors = new List<ExtensionDescriptor>();
        if (Directory.Exists(extensionRoot))
        {
            string[] packageRoots;
            // Sorting case-insensitively keeps discovery order, and so descriptor order, the same
            // on every file system.
            try { packageRoots = Directory.EnumerateDirectories(extensionRoot).OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToArray(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Error(ex, "The WebReports extension directory could not be enumerated: {ExtensionRoot}", extensionRoot);
                packageRoots = [];
            }
            foreach (var packageRoot in packageRoots)
            {
                // An unexpected exception becomes a Failed descriptor named after the folder, so
                // one bad package does not stop the others.
                try { descriptors.Add(DiscoverPackage(packageRoot, options, trustedSignerThumbprints, developmentEntitlements, configuration, environment, hostVersion)); }
                catch (Exception ex)
                {
                    var descriptor = new ExtensionDescriptor { Id = Path.GetFileName(packageRoot), PackageRoot = packageRoot };
                    descriptor.SetStatus(ExtensionLoadStatus.Failed, $"Unexpected package discovery failure: {ex.GetBaseException().Message}");
                    descriptors.Add(descriptor);
                    Log.Error(ex, "WebReports extension package discovery failed for {PackageRoot}.", packageRoot);
                }
            }
        }

        // Only descriptors with a manifest take part, because their Id has been replaced by the
        // manifest Id; every member of a clash fails, so if folders "Sales" and "Sales2" both
        // declare "sales", neither loads.
        foreach (var duplicateGroup in descriptors.Where(item => item.Manifest is not null).GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase).Where(group => group.Count() > 1))
        {
            foreach (var item in duplicateGroup)
            {
                item.SetStatus(ExtensionLoadStatus.Failed, $"Duplicate extension ID '{duplicateGroup.Key}' was discovered.");
            }
        }

        var catalog = new ExtensionCatalog(descriptors);
        services.AddSingleton(catalog);

        var applicationPartAssemblies = new List<Assembly>();
        // Failed and Disabled packages are skipped, so they register no services and add no
        // application parts.
        foreach (var descriptor in descriptors.Where(item => item.Status == ExtensionLoadStatus.PackageValidated))
        {
            try
            {
                // DiscoverPackage sets Manifest, Assembly and EntryPoint together with
                // PackageValidated, which is why the null-forgiving operators hold; any
                // registrations made before a throw stay in the collection.
                descriptor.EntryPoint!.ConfigureServices(services, new WebReportsExtensionContext(descriptor.Manifest!, descriptor.PackageRoot));
                descriptor.SetStatus(ExtensionLoadStatus.Configured, "The package and services are configured; schema activation is pending.");
                applicationPartAssemblies.Add(descriptor.Assembly!);
            }
            catch (Exception ex)
            {
                descriptor.SetStatus(ExtensionLoadStatus.Failed, $"Extension service configuration failed: {ex.GetBaseException().Message}");
                Log.Error(ex, "WebReports extension {ExtensionId} failed during service configuration.", descriptor.Id);
            }
        }

        return new ExtensionBootstrapResult(catalog, applicationPartAssemblies);
    }

    /// <summary>
    /// Returns a descriptor whose status is Failed, Disabled or PackageValidated, and stops at the
    /// first failed step.
    /// </summary>
    private static ExtensionDescriptor DiscoverPackage(
        string packageRoot,
        ExtensionHostOptions options,
        IReadOnlyCollection<string> packageSignerThumbprints,
        IReadOnlyDictionary<string, ExtensionEntitlementSnapshot> developmentEntitlements,
        IConfiguration configuration,
        Microsoft.Extensions.Hosting.IHostEnvironment environment,
        Version hostVersion)
    {
        var folderId = Path.GetFileName(packageRoot);
        var descriptor = new ExtensionDescriptor { Id = folderId, PackageRoot = packageRoot };
        var manifestPath = Path.Combine(packageRoot, "extension.json");
        var signaturePath = Path.Combine(packageRoot, "extension.signature.json");
        var packageTrust = DevelopmentExtensionTrust.PackageSigners(folderId, packageSignerThumbprints, developmentEntitlements);
        // This first pass skips the certificate lifetime check, so a package signed with a
        // certificate that has since expired still verifies.
        var signatureResult = SignedJsonDocumentVerifier.Verify(
            manifestPath,
            signaturePath,
            packageTrust,
            options.AllowUnsignedPackagesInDevelopment,
            environment,
            validateCertificateLifetime: false);
        // Recorded even on failure, whenever the certificate loaded far enough to yield a
        // thumbprint.
        descriptor.SignerThumbprint = signatureResult.SignerThumbprint;
        if (!signatureResult.Succeeded)
        {
            descriptor.SetStatus(ExtensionLoadStatus.Failed, signatureResult.Message);
            return descriptor;
        }
        // An unsigned package accepted by the development override keeps its acceptance message as
        // a warning.
        if (signatureResult.WasUnsigned) descriptor.AddWarning(signatureResult.Message);

        WebReportsExtensionManifest? manifest;
        try
        {
            // The manifest is read again and parsed after the signature check on the same file.
            manifest = JsonSerializer.Deserialize<WebReportsExtensionManifest>(File.ReadAllBytes(manifestPath), JsonOptions);
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            descriptor.SetStatus(ExtensionLoadStatus.Failed, $"The extension manifest could not be read: {ex.Message}");
            return descriptor;
        }
        if (manifest is null)
        {
            descriptor.SetStatus(ExtensionLoadStatus.Failed, "The extension manifest is empty.");
            return descriptor;
        }

        // The development rules apply only when this folder has a development entitlement and the
        // package was signed by that entitlement's signer.
        if (developmentEntitlements.TryGetValue(folderId, out var developmentEntitlement)
            && string.Equals(signatureResult.SignerThumbprint, developmentEntitlement.SignerThumbprint, StringComparison.OrdinalIgnoreCase))
        {
            // The manifest Id must equal the folder name, and so must the entitlement if one is
            // given; folder "Demo" with Id "Demo" and entitlement "Other" fails.
            if (!string.Equals(manifest.Id, folderId, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrWhiteSpace(manifest.Entitlement) && !string.Equals(manifest.Entitlement, folderId, StringComparison.OrdinalIgnoreCase)))
            {
                descriptor.SetStatus(ExtensionLoadStatus.Failed, "The development signer is trusted only for the explicitly configured extension ID.");
                return descriptor;
            }

            // A second pass trusts only the development signer, turns the lifetime check on and
            // refuses unsigned content, so an expired development certificate fails here.
            var developmentSignature = SignedJsonDocumentVerifier.Verify(
                manifestPath,
                signaturePath,
                [developmentEntitlement.SignerThumbprint],
                allowUnsigned: false,
                environment,
                validateCertificateLifetime: true);
            if (!developmentSignature.Succeeded)
            {
                descriptor.SetStatus(ExtensionLoadStatus.Failed, developmentSignature.Message);
                return descriptor;
            }
            descriptor.AddWarning("Signed development package: local access expires with its demo entitlement and is disabled outside Development.");
        }

        // Normalizing before validation means the validator sees non-null collections.
        NormalizeManifest(manifest);
        // The Id changes from the folder name to the manifest Id, which the duplicate check in
        // Configure relies on.
        descriptor.Id = manifest.Id;
        descriptor.Manifest = manifest;

        // When DatabaseType is not configured, "MSSQL" is assumed.
        var databaseProvider = configuration["DatabaseType"] ?? "MSSQL";
        var manifestErrors = ExtensionManifestValidator.Validate(manifest, packageRoot, hostVersion, databaseProvider);
        if (manifestErrors.Count > 0)
        {
            descriptor.SetStatus(ExtensionLoadStatus.Failed, string.Join(" ", manifestErrors));
            return descriptor;
        }

        // Only an explicit Enabled=false disables a module; unlisted modules stay enabled, and the
        // lookup is case-insensitive because of NormalizeOptions.
        if (options.Modules.TryGetValue(manifest.Id, out var moduleOptions) && !moduleOptions.Enabled)
        {
            descriptor.SetStatus(ExtensionLoadStatus.Disabled, "The module is disabled in WebReports configuration.");
            return descriptor;
        }

        try
        {
            // The entry assembly path is resolved against the package root, and each package gets
            // its own load context.
            var assemblyPath = Path.GetFullPath(Path.Combine(packageRoot, manifest.EntryAssembly));
            var loadContext = new ExtensionLoadContext(assemblyPath);
            var assembly = loadContext.LoadFromAssemblyPath(assemblyPath);
            // A missing type throws here and ends up as Failed in the catch below.
            var entryType = assembly.GetType(manifest.EntryType, throwOnError: true, ignoreCase: false)!;
            if (!typeof(IWebReportsExtension).IsAssignableFrom(entryType))
            {
                throw new InvalidOperationException($"Entry type '{manifest.EntryType}' does not implement {nameof(IWebReportsExtension)}.");
            }
            // Activator needs a parameterless constructor; if it throws, the package is marked
            // Failed as well.
            if (Activator.CreateInstance(entryType) is not IWebReportsExtension entryPoint)
            {
                throw new InvalidOperationException($"Entry type '{manifest.EntryType}' could not be constructed.");
            }
            descriptor.Assembly = assembly;
            descriptor.EntryPoint = entryPoint;
            descriptor.SetStatus(ExtensionLoadStatus.PackageValidated, "Signature, hashes, and host compatibility are valid.");
        }
        catch (Exception ex)
        {
            descriptor.SetStatus(ExtensionLoadStatus.Failed, $"The extension assembly could not be loaded: {ex.GetBaseException().Message}");
        }

        return descriptor;
    }

    /// <summary>
    /// Rebuilds the module and connection dictionaries with case-insensitive keys and replaces null
    /// collections with empty ones; both the local options copy and PostConfigure use it.
    /// </summary>
    private static void NormalizeOptions(ExtensionHostOptions options)
    {
        options.TrustedSignerThumbprints ??= [];
        options.Modules = options.Modules is null
            ? new Dictionary<string, ExtensionModuleOptions>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, ExtensionModuleOptions>(options.Modules, StringComparer.OrdinalIgnoreCase);
        foreach (var moduleOptions in options.Modules.Values)
        {
            moduleOptions.Connections = moduleOptions.Connections is null
                ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(moduleOptions.Connections, StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Replaces null manifest collections with empty ones, including nested navigation roles and
    /// setting values, and rekeys Files case-insensitively so later code can enumerate them without
    /// null checks.
    /// </summary>
    private static void NormalizeManifest(WebReportsExtensionManifest manifest)
    {
        manifest.RequiredRoles ??= [];
        manifest.SupportedDatabaseProviders ??= [];
        manifest.Navigation ??= [];
        manifest.Connections ??= [];
        manifest.Settings ??= [];
        manifest.Jobs ??= [];
        manifest.Files = manifest.Files is null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(manifest.Files, StringComparer.OrdinalIgnoreCase);
        if (manifest.Schema is not null)
        {
            manifest.Schema.Migrations ??= [];
        }

        foreach (var item in manifest.Navigation)
        {
            item.RequiredRoles ??= [];
        }
        foreach (var setting in manifest.Settings)
        {
            setting.AllowedValues ??= [];
        }
    }
}
