using System.Text.Json;
using NorvaVel.Reports.Extensibility;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace NorvaVel.Reports.Web.Extensions.CustomerModules;

/// <summary>
/// Applies the package changes the installer staged, at startup before discovery. In the staging
/// folder, "{id}" holds a verified package with "{id}.install" written last, and "{id}.uninstall"
/// marks a removal; each marker's text is the package folder in use that it replaces or removes.
/// Replaced and removed folders are moved to the archive folder.
/// </summary>
public static class ExtensionPackageDeployment
{
    internal const string InstallMarker = ".install";
    internal const string UninstallMarker = ".uninstall";
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public static void ApplyPendingChanges(
        string contentRoot,
        ExtensionHostOptions options,
        IReadOnlyCollection<string> trustedSignerThumbprints,
        Microsoft.AspNetCore.Hosting.IWebHostEnvironment environment,
        IConfiguration configuration,
        Version hostVersion)
    {
        var staging = ExtensionEntitlementSnapshot.ResolveContentPath(contentRoot, options.StagingPath);
        if (!Directory.Exists(staging))
            return;
        var root = ExtensionEntitlementSnapshot.ResolveContentPath(contentRoot, options.RootPath);
        var archive = ExtensionEntitlementSnapshot.ResolveContentPath(contentRoot, options.ArchivePath);

        foreach (var marker in Directory.GetFiles(staging, "*" + UninstallMarker))
        {
            Archive(File.ReadAllText(marker).Trim(), root, archive);
            File.Delete(marker);
        }

        foreach (var marker in Directory.GetFiles(staging, "*" + InstallMarker))
        {
            var id = Path.GetFileNameWithoutExtension(marker);
            var package = Path.Combine(staging, id);
            var error = Directory.Exists(package)
                ? Verify(package, id, trustedSignerThumbprints, options, environment, configuration, hostVersion, null)
                : "The staged package folder is missing.";
            if (error is null)
            {
                Archive(File.ReadAllText(marker).Trim(), root, archive);
                Archive(Path.Combine(root, id), root, archive);
                Directory.CreateDirectory(root);
                Directory.Move(package, Path.Combine(root, id));
            }
            else
            {
                Log.Error("The staged WebReports extension {ExtensionId} was not deployed: {Reason}", id, error);
                if (Directory.Exists(package))
                    Directory.Delete(package, recursive: true);
            }
            File.Delete(marker);
        }
    }

    /// <summary>
    /// Checks a package folder as discovery does (signature over extension.json, manifest rules,
    /// hashes of every file) and that it is the expected module and version. Returns the reason it
    /// fails, or null.
    /// </summary>
    internal static string? Verify(
        string packageRoot,
        string expectedId,
        IReadOnlyCollection<string> trustedSignerThumbprints,
        ExtensionHostOptions options,
        Microsoft.Extensions.Hosting.IHostEnvironment environment,
        IConfiguration configuration,
        Version hostVersion,
        string? expectedVersion)
    {
        var manifestPath = Path.Combine(packageRoot, "extension.json");
        var signature = SignedJsonDocumentVerifier.Verify(
            manifestPath,
            Path.Combine(packageRoot, "extension.signature.json"),
            trustedSignerThumbprints,
            options.AllowUnsignedPackagesInDevelopment,
            environment,
            validateCertificateLifetime: false);
        if (!signature.Succeeded)
            return signature.Message;
        try
        {
            var manifest = JsonSerializer.Deserialize<WebReportsExtensionManifest>(File.ReadAllBytes(manifestPath), JsonOptions);
            if (manifest is null || !string.Equals(manifest.Id, expectedId, StringComparison.OrdinalIgnoreCase)
                || (expectedVersion is not null && !string.Equals(manifest.Version, expectedVersion, StringComparison.OrdinalIgnoreCase)))
                return "The package manifest does not describe the expected extension and version.";
            var errors = ExtensionManifestValidator.Validate(manifest, packageRoot, hostVersion, configuration["DatabaseType"] ?? "MSSQL");
            return errors.Count == 0 ? null : string.Join(" ", errors);
        }
        catch (Exception ex) when (ex is JsonException or IOException or NullReferenceException)
        {
            return "The package manifest could not be read: " + ex.Message;
        }
    }

    /// <summary>Moves a package folder directly inside the extension root to the archive.</summary>
    private static void Archive(string packageRoot, string root, string archive)
    {
        if (packageRoot.Length == 0 || !Directory.Exists(packageRoot)
            || !string.Equals(Path.GetDirectoryName(Path.GetFullPath(packageRoot).TrimEnd(Path.DirectorySeparatorChar)), root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.Ordinal))
            return;
        Directory.CreateDirectory(archive);
        Directory.Move(packageRoot, Path.Combine(archive, $"{Path.GetFileName(packageRoot)}-{DateTime.UtcNow:yyyyMMddHHmmssfff}"));
    }
}
