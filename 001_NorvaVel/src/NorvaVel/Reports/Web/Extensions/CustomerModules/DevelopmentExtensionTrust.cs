/*
 * Builds, only in the Development environment, a case-insensitive map from module key to an
 * entitlement snapshot signed by a thumbprint configured for that one module, and lets package
 * signer checks add that thumbprint for the matching folder. Load walks the configured modules and
 * drops any whose development settings are off or malformed, or whose files fail signature
 * verification. It then reloads each remaining entitlement through the standard snapshot loader,
 * limited to that single signer. PackageSigners consumes the map that Load returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace NorvaVel.Reports.Web.Extensions.CustomerModules;

/// <summary>
/// Loads an optional, non-production entitlement for a single module.
/// The configured thumbprint applies only to that module and only in
/// the Development environment.
/// </summary>
internal static class DevelopmentExtensionTrust
{
    internal static IReadOnlyDictionary<string, ExtensionEntitlementSnapshot> Load(
        ExtensionHostOptions options, IConfiguration configuration,
        IHostEnvironment environment, string contentRoot, DateTimeOffset now)
    {
        Dictionary<string, ExtensionEntitlementSnapshot> snapshots = new(StringComparer.OrdinalIgnoreCase);
        // Outside Development the map stays empty, so PackageSigners returns the standard signers
        // for every folder.
        if (!environment.IsDevelopment())
        {
            return snapshots;
        }

        foreach (KeyValuePair<string, ExtensionModuleOptions> pair in
            options.Modules)
        {
            DevelopmentExtensionOptions? development =
                pair.Value.Development;
            if (development?.Enabled != true)
            {
                continue;
            }

            // Normalize keeps only hex digits and uppercases them, so "ab:cd:..." becomes
            // "ABCD..."; the result must be exactly 40 hex digits.
            string thumbprint = Normalize(development.SignerThumbprint);
            if (thumbprint.Length != 40 ||
                string.IsNullOrWhiteSpace(
                    development.EntitlementPath))
            {
                continue;
            }

            string path = ExtensionEntitlementSnapshot.ResolveContentPath(
                contentRoot, development.EntitlementPath);
            // The detached signature sits beside the entitlement file, e.g. "dev/mod.json" pairs
            // with "dev/mod.signature.json".
            string signature = Path.Combine(Path.GetDirectoryName(path)!,
                Path.GetFileNameWithoutExtension(path) + ".signature.json");
            SignedDocumentVerificationResult result = SignedJsonDocumentVerifier
                .Verify(path, signature, [thumbprint], false, environment,
                    now, true);
            if (!result.Succeeded)
            {
                continue;
            }

            // This options object points the standard loader at this module's entitlement file and
            // allows only its one configured signer.
            ExtensionHostOptions configured = new()
            {
                EntitlementPath = development.EntitlementPath,
                TrustedSignerThumbprints = [thumbprint]
            };
            ExtensionEntitlementSnapshot snapshot =
                ExtensionEntitlementSnapshot.Load(configured, configuration,
                    environment, contentRoot, now);
            // Accepted only if valid, unexpired and expiring no more than 31 days after issue:
            // issued at day 0 and expiring at day 40 is rejected. The document must also list this
            // module's key as an extension id.
            if (snapshot.IsValid &&
                snapshot.Document?.ExpiresAtUtc is DateTimeOffset expires &&
                expires > now &&
                expires <= snapshot.Document.IssuedAtUtc.AddDays(31) &&
                snapshot.Document.Extensions.Any(
                    item => string.Equals(item.Id, pair.Key,
                        StringComparison.OrdinalIgnoreCase)))
            {
                snapshots[pair.Key] = snapshot;
            }
        }

        return snapshots;
    }

    internal static IReadOnlyCollection<string> PackageSigners(
        string folderName, IReadOnlyCollection<string> standardSigners,
        IReadOnlyDictionary<string, ExtensionEntitlementSnapshot> development)
    {
        // A folder with no development snapshot, or whose snapshot has no signer thumbprint, gets
        // the standard list unchanged.
        if (!development.TryGetValue(folderName, out ExtensionEntitlementSnapshot? snapshot) ||
            snapshot.SignerThumbprint is not string thumbprint)
        {
            return standardSigners;
        }

        // Duplicates are removed ignoring case, so standard [A, B] plus "b" stays [A, B].
        return standardSigners.Append(thumbprint)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private static string Normalize(string? value) => new string(
        (value ?? string.Empty).Where(Uri.IsHexDigit)
        .Select(char.ToUpperInvariant).ToArray());
}
