/*
 * Install checks the marketplace offer and downloads it into staging under a unique file name. It
 * compares size and hash, extracts to a folder named by the id, and verifies the result. It then
 * writes an install marker holding the current package root (empty for a first install) and
 * records the pending state. A failure removes the extracted folder, and the download is always
 * deleted. Uninstall replaces any install marker with an uninstall marker.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using NorvaVel.Reports.Web.Extensions.CustomerModules;
using Microsoft.Extensions.Options;

namespace NorvaVel.Reports.Web.Services;

/// <summary>
/// Stages marketplace installs and uninstalls; ExtensionPackageDeployment applies them at the next
/// start. A package is staged only when it matches the signed catalog entry (size, SHA-256,
/// signer) and passes the same signature, manifest and hash checks as discovery.
/// </summary>
public sealed class ExtensionPackageInstaller
{
    private readonly ExtensionMarketplaceClient marketplace;
    private readonly InstalledExtensionService installedExtensions;
    private readonly ExtensionEntitlementSnapshotAccessor entitlements;
    private readonly ExtensionCatalog catalog;
    private readonly ExtensionHostOptions options;
    private readonly IWebHostEnvironment environment;
    private readonly IConfiguration configuration;

    public ExtensionPackageInstaller(
        ExtensionMarketplaceClient marketplace,
        InstalledExtensionService installedExtensions,
        ExtensionEntitlementSnapshotAccessor entitlements,
        ExtensionCatalog catalog,
        IOptions<ExtensionHostOptions> options,
        IWebHostEnvironment environment,
        IConfiguration configuration)
    {
        this.marketplace = marketplace;
        this.installedExtensions = installedExtensions;
        this.entitlements = entitlements;
        this.catalog = catalog;
        this.options = options.Value;
        this.environment = environment;
        this.configuration = configuration;
    }

    public async Task<ExtensionInstallResult> InstallAsync(string extensionId, string version, string? user, CancellationToken cancellationToken)
    {
        // Root, staging and archive are checked first, so a storage problem fails before anything
        // is downloaded.
        var staging = Resolve(options.StagingPath);
        ExtensionStoragePreflight.EnsureWritable(Resolve(options.RootPath), staging, Resolve(options.ArchivePath));
        var available = await marketplace.GetAvailableAsync(cancellationToken).ConfigureAwait(false);
        var item = available.FirstOrDefault(candidate => string.Equals(candidate.Id, extensionId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(candidate.Version, version, StringComparison.OrdinalIgnoreCase))
            ?? throw new ExtensionMarketplaceException("The requested extension version is not available to this installation.");
        // A host assembly with no version counts as 0.0.
        var hostVersion = typeof(ExtensionPackageInstaller).Assembly.GetName().Version ?? new Version(0, 0);
        var provider = ExtensionManifestValidator.NormalizeProvider(configuration["DatabaseType"] ?? "MSSQL");
        // The id must be lowercase segments joined by '.', '_' or '-'; "acme.sales-kpi" passes,
        // while "Acme" or "a..b" fails. An unparsable minimum rejects the offer. An absent or
        // unparsable maximum sets no upper bound.
        if (!Regex.IsMatch(item.Id, "^[a-z0-9]+([._-][a-z0-9]+)*$")
            || !Version.TryParse(item.MinimumHostVersion, out var minimum) || hostVersion < minimum
            || (Version.TryParse(item.MaximumHostVersionExclusive, out var maximum) && hostVersion >= maximum)
            || !item.SupportedDatabaseProviders.Any(candidate => ExtensionManifestValidator.NormalizeProvider(candidate) == provider))
            throw new ExtensionMarketplaceException($"{item.DisplayName} {item.Version} does not support this WebReports version or database.");

        // Package signers come from the verified marketplace trust document; a schema-3 catalog
        // entry narrows them to its own signer.
        var signers = entitlements.Snapshot.MarketplaceTrust?.Document?.PackageSignerThumbprints ?? [];
        // Narrowing can leave the list empty when the entry's signer is not among the trusted
        // ones.
        if (!string.IsNullOrWhiteSpace(item.PackageSignerThumbprint))
            signers = signers.Where(signer => Hex(signer) == Hex(item.PackageSignerThumbprint)).ToList();

        // The GUID gives each download its own file, but the extracted folder is shared by every
        // install of the same id.
        var download = Path.Combine(staging, $"{item.Id}-{Guid.NewGuid():N}.zip");
        var package = Path.Combine(staging, item.Id);
        try
        {
            await marketplace.DownloadAsync(item, download, options.MaximumPackageBytes, cancellationToken).ConfigureAwait(false);
            await using (var stream = File.OpenRead(download))
            {
                // Length is checked first, so a wrong-sized file fails before hashing. Both hashes
                // are compared as uppercase hex.
                if (stream.Length != item.PackageSize
                    || Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false)) != Hex(item.PackageSha256))
                    throw new ExtensionMarketplaceException("The downloaded extension package does not match the signed catalog.");
            }
            // A folder left by an earlier staged install of the same id is replaced, not merged.
            if (Directory.Exists(package))
                Directory.Delete(package, recursive: true);
            using (var zip = ZipFile.OpenRead(download))
            {
                // This sums the uncompressed entry lengths, so a small archive that expands past
                // MaximumPackageBytes is refused before extraction.
                if (zip.Entries.Sum(entry => entry.Length) > options.MaximumPackageBytes)
                    throw new ExtensionMarketplaceException("The extension package exceeds the configured maximum size.");
                // Entries that would land outside the folder make ExtractToDirectory throw.
                zip.ExtractToDirectory(package);
            }
            var error = ExtensionPackageDeployment.Verify(package, item.Id, signers, options, environment, configuration, hostVersion, item.Version);
            if (error is not null)
                throw new ExtensionMarketplaceException(error);
            var installed = catalog.TryGet(item.Id, out var current);
            // TryGet's result chooses PendingUpdate for an installed id and PendingRestart for a
            // new one.
            await File.WriteAllTextAsync(Path.Combine(staging, item.Id + ExtensionPackageDeployment.InstallMarker), current?.PackageRoot ?? string.Empty, cancellationToken).ConfigureAwait(false);
            await installedExtensions.UpsertAsync(item, installed ? InstalledExtensionStates.PendingUpdate : InstalledExtensionStates.PendingRestart, user, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // On any failure, cancellation included, the extracted folder is removed so no partly
            // checked package stays staged. The exception is then rethrown.
            if (Directory.Exists(package))
                Directory.Delete(package, recursive: true);
            throw;
        }
        finally
        {
            // This runs after success and after failure alike; File.Delete does nothing when the
            // download file was never created.
            File.Delete(download);
        }
        return new ExtensionInstallResult($"{item.DisplayName} {item.Version} is staged. Restart WebReports to finish the installation.", true);
    }

    public async Task<ExtensionInstallResult> UninstallAsync(string extensionId, string? user, CancellationToken cancellationToken)
    {
        if (!catalog.TryGet(extensionId, out var extension))
            throw new ExtensionMarketplaceException("The extension is not installed.");
        var staging = Resolve(options.StagingPath);
        ExtensionStoragePreflight.EnsureWritable(Resolve(options.RootPath), staging, Resolve(options.ArchivePath));
        // The catalog ID is the manifest ID (or the folder name), never a path.
        File.Delete(Path.Combine(staging, extension!.Id + ExtensionPackageDeployment.InstallMarker));
        // With the install marker gone, deployment finds only this uninstall marker, which holds
        // the current package root.
        await File.WriteAllTextAsync(Path.Combine(staging, extension.Id + ExtensionPackageDeployment.UninstallMarker), extension.PackageRoot, cancellationToken).ConfigureAwait(false);
        await installedExtensions.MarkPendingUninstallAsync(extension.Id, user, cancellationToken).ConfigureAwait(false);
        return new ExtensionInstallResult($"{extension.DisplayName} will be removed when WebReports restarts.", true);
    }

    private string Resolve(string path) => ExtensionEntitlementSnapshot.ResolveContentPath(environment.ContentRootPath, path);

    /// <summary>
    /// Keeps only hex digits and uppercases them: "ab:cd 12" becomes "ABCD12", and null gives an
    /// empty string.
    /// </summary>
    private static string Hex(string? value) => new string((value ?? string.Empty).Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
}
