/*
 * Decides whether customer extension modules may run, and how long their grants last, by building
 * immutable snapshots from signed entitlement documents. Load reads a local signed file.
 * FromSignedEnvelope accepts caller-trusted signers, and the FromMarketplaceEnvelope overloads
 * first verify an embedded trust bundle whose signer list then authorizes the payload. Every
 * source passes through ValidateDocument, which returns either a valid snapshot or an Invalid one
 * that carries the message and any signer thumbprint. IsEntitled, GetEffectiveExpiration and
 * IsRefreshDue then answer per-module questions from that snapshot. Development grants are
 * attached to a copy through WithDevelopmentEntitlements and take precedence over the main
 * document.
 */
using System.Text.Json;
using Microsoft.Extensions.Hosting;

namespace NorvaVel.Reports.Web.Extensions.CustomerModules;

/// <summary>
/// Represents the locally enforced entitlement decision for customer extensions.
/// </summary>
public sealed class ExtensionEntitlementSnapshot
{
    /// <summary>
    /// Case-insensitive binding lets a document's property names match the entitlement types
    /// regardless of casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Starts empty, so a snapshot without development grants skips the delegation branch in
    /// IsEntitled and GetEffectiveExpiration; only WithDevelopmentEntitlements replaces it.
    /// </summary>
    private IReadOnlyDictionary<string, ExtensionEntitlementSnapshot> developmentEntitlements =
        new Dictionary<string, ExtensionEntitlementSnapshot>(StringComparer.OrdinalIgnoreCase);

    private ExtensionEntitlementSnapshot(
        ExtensionEntitlementDocument? document, bool developmentBypass, string message, string? signerThumbprint, ExtensionMarketplaceTrustSnapshot? marketplaceTrust)
    {
        Document = document;
        DevelopmentBypass = developmentBypass;
        Message = message;
        SignerThumbprint = signerThumbprint;
        MarketplaceTrust = marketplaceTrust;
    }
    /// <summary>Gets the verified entitlement document.</summary>
    public ExtensionEntitlementDocument? Document { get; }
    /// <summary>Gets whether development-only entitlement bypass is active.</summary>
    public bool DevelopmentBypass { get; }
    /// <summary>Gets the user-safe validation message.</summary>
    public string Message { get; }
    /// <summary>Gets the thumbprint of the signer that authorized the document.</summary>
    public string? SignerThumbprint { get; }
    /// <summary>Gets the marketplace trust snapshot that authorized module entitlements when applicable.</summary>
    public ExtensionMarketplaceTrustSnapshot? MarketplaceTrust { get; }
    /// <summary>Gets whether customer modules may use a valid entitlement result.</summary>
    public bool IsValid => Document != null || DevelopmentBypass;
    /// <summary>
    /// Returns a new snapshot instead of mutating this one, so holders of the original never see
    /// development grants appear. The grants are copied into a new case-insensitive dictionary, so
    /// later edits to the caller's dictionary do not leak in and lookups ignore ID casing.
    /// </summary>
    internal ExtensionEntitlementSnapshot WithDevelopmentEntitlements(
        IReadOnlyDictionary<string, ExtensionEntitlementSnapshot> grants)
    {
        ExtensionEntitlementSnapshot snapshot = new(Document, DevelopmentBypass, Message, SignerThumbprint, MarketplaceTrust);
        snapshot.developmentEntitlements = new Dictionary<string, ExtensionEntitlementSnapshot>(
            grants, StringComparer.OrdinalIgnoreCase);
        return snapshot;
    }
    internal bool HasDevelopmentEntitlement(string id) => developmentEntitlements.ContainsKey(id);
    /// <summary>Creates an invalid snapshot.</summary>
    public static ExtensionEntitlementSnapshot Invalid(string message, string? signerThumbprint = null) =>
        new(null, false, message, signerThumbprint, null);
    /// <summary>Loads and verifies the configured local entitlement document.</summary>
    public static ExtensionEntitlementSnapshot Load(
        ExtensionHostOptions options,
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        IHostEnvironment environment,
        string contentRoot,
        DateTimeOffset? now = null)
    {
        // Checked before any file access: with the override on and a Development environment, no
        // entitlement or signature file is needed and every module is allowed.
        if (options.AllowUnentitledModulesInDevelopment && environment.IsDevelopment())
        {
            return new ExtensionEntitlementSnapshot(
                null, true, "Extension entitlements are bypassed by the development-only override.", null, null);
        }

        string documentPath = ResolveContentPath(contentRoot, options.EntitlementPath);
        string directory = Path.GetDirectoryName(documentPath) ?? contentRoot;
        // The signature sits beside the document with ".signature.json" replacing the extension,
        // e.g. ".../entitlements.json" pairs with ".../entitlements.signature.json".
        string signaturePath = Path.Combine(
            directory, Path.GetFileNameWithoutExtension(documentPath) + ".signature.json");
        SignedDocumentVerificationResult verification = SignedJsonDocumentVerifier.Verify(
            documentPath, signaturePath, options.TrustedSignerThumbprints, false, environment, now: now);
        if (!verification.Succeeded)
            return Invalid(verification.Message, verification.SignerThumbprint);
        try
        {
            // The file is read again after verification. Only JSON, IO and access errors become
            // Invalid snapshots; any other exception propagates to the caller.
            byte[] bytes = File.ReadAllBytes(documentPath);
            ExtensionEntitlementDocument document = JsonSerializer.Deserialize<ExtensionEntitlementDocument>(
                bytes, JsonOptions)!;
            // Local documents are bound only to the configured company ID. A missing setting
            // becomes an empty string, which the company check in ValidateDocument then rejects
            // for any document.
            return ValidateDocument(
                document,
                configuration["Registration:CompanyID"] ?? string.Empty,
                null,
                false,
                verification.SignerThumbprint,
                now ?? DateTimeOffset.UtcNow);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return Invalid("The extension entitlement document could not be read: " + ex.Message,
                verification.SignerThumbprint);
        }
    }
    /// <summary>
    /// Verifies an installation-bound entitlement envelope using its embedded, marketplace-signed trust bundle.
    /// </summary>
    public static ExtensionEntitlementSnapshot FromMarketplaceEnvelope(
        ExtensionEntitlementEnvelope envelope,
        string expectedCompanyId,
        string expectedInstallationId,
        DateTimeOffset? now = null,
        long minimumTrustSequence = 0)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        // The time is resolved once, so trust verification, signature checks and document
        // validation all judge against the same instant.
        DateTimeOffset checkTime = now ?? DateTimeOffset.UtcNow;
        ExtensionMarketplaceTrustSnapshot trust = ExtensionMarketplaceTrustSnapshot.Verify(
            envelope.TrustBundle, checkTime, minimumTrustSequence);
        return FromMarketplaceEnvelope(envelope, expectedCompanyId, expectedInstallationId, checkTime, trust);
    }
    /// <summary>
    /// Variant that verifies the trust bundle against a caller-supplied root key ID and public key
    /// instead of the default used by the public overload.
    /// </summary>
    internal static ExtensionEntitlementSnapshot FromMarketplaceEnvelope(
        ExtensionEntitlementEnvelope envelope,
        string expectedCompanyId,
        string expectedInstallationId,
        DateTimeOffset now,
        long minimumTrustSequence,
        string expectedRootKeyId,
        string rootSubjectPublicKeyInfo)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ExtensionMarketplaceTrustSnapshot trust = ExtensionMarketplaceTrustSnapshot.Verify(
            envelope.TrustBundle, now, minimumTrustSequence, expectedRootKeyId, rootSubjectPublicKeyInfo);
        return FromMarketplaceEnvelope(envelope, expectedCompanyId, expectedInstallationId, now, trust);
    }
    private static ExtensionEntitlementSnapshot FromMarketplaceEnvelope(
        ExtensionEntitlementEnvelope envelope,
        string expectedCompanyId,
        string expectedInstallationId,
        DateTimeOffset checkTime,
        ExtensionMarketplaceTrustSnapshot trust)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        // A trust bundle that failed verification or carried no document stops processing before
        // the payload is decoded, because its signer list is what authorizes the payload.
        if (!trust.IsValid || trust.Document == null)
            return Invalid(trust.Message);
        byte[] payload;
        try
        {
            payload = Convert.FromBase64String(envelope.Payload);
        }
        catch (FormatException ex)
        {
            return Invalid("The extension entitlement payload is invalid: " + ex.Message);
        }
        // The payload signature must come from a thumbprint listed in the verified trust document,
        // not from local configuration.
        SignedDocumentVerificationResult verification = SignedJsonDocumentVerifier.Verify(
            payload,
            new ExtensionDocumentSignature
            {
                Certificate = envelope.Certificate,
                Signature = envelope.Signature
            },
            trust.Document.EntitlementSignerThumbprints,
            checkTime);
        if (!verification.Succeeded)
            return Invalid(verification.Message, verification.SignerThumbprint);
        try
        {
            ExtensionEntitlementDocument document =
                JsonSerializer.Deserialize<ExtensionEntitlementDocument>(payload, JsonOptions)!;
            // Marketplace envelopes always require installation binding, and the trust snapshot is
            // attached so callers can see what authorized the grant.
            return ValidateDocument(
                document, expectedCompanyId, expectedInstallationId, true,
                verification.SignerThumbprint, checkTime, trust);
        }
        catch (JsonException ex)
        {
            return Invalid("The extension entitlement payload could not be read: " + ex.Message,
                verification.SignerThumbprint);
        }
    }
    /// <summary>Verifies a transferred installation-bound entitlement envelope.</summary>
    public static ExtensionEntitlementSnapshot FromSignedEnvelope(
        ExtensionEntitlementEnvelope envelope,
        IReadOnlyCollection<string> trustedSignerThumbprints,
        string expectedCompanyId,
        string expectedInstallationId,
        DateTimeOffset? now = null,
        bool requireInstallationBinding = true)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        byte[] payload;
        try
        {
            payload = Convert.FromBase64String(envelope.Payload);
        }
        catch (FormatException ex)
        {
            return Invalid("The extension entitlement payload is invalid: " + ex.Message);
        }

        // Unlike the marketplace path, the signer set comes directly from the caller, and no trust
        // snapshot is attached to the result.
        SignedDocumentVerificationResult verification = SignedJsonDocumentVerifier.Verify(
            payload,
            new ExtensionDocumentSignature
            {
                Certificate = envelope.Certificate,
                Signature = envelope.Signature
            },
            trustedSignerThumbprints,
            now);
        if (!verification.Succeeded)
            return Invalid(verification.Message, verification.SignerThumbprint);
        try
        {
            ExtensionEntitlementDocument document =
                JsonSerializer.Deserialize<ExtensionEntitlementDocument>(payload, JsonOptions)!;
            // Binding is optional here: with requireInstallationBinding false the installation ID
            // is ignored and schema 1 documents are accepted.
            return ValidateDocument(
                document,
                expectedCompanyId,
                expectedInstallationId,
                requireInstallationBinding,
                verification.SignerThumbprint,
                now ?? DateTimeOffset.UtcNow);
        }
        catch (JsonException ex)
        {
            return Invalid("The extension entitlement payload could not be read: " + ex.Message,
                verification.SignerThumbprint);
        }
    }
    /// <summary>Returns whether an entitlement authorizes the specified module.</summary>
    public bool IsEntitled(
        string entitlementId, Version moduleVersion, DateTimeOffset now, out string reason)
    {
        // A development grant for this ID takes precedence and is judged entirely by its own
        // snapshot; only a successful result has its reason replaced.
        if (developmentEntitlements.TryGetValue(entitlementId, out ExtensionEntitlementSnapshot? development))
        {
            bool development_allowed = development.IsEntitled(
                entitlementId, moduleVersion, now, out reason);
            if (development_allowed)
                reason = "Signed local development entitlement; unavailable outside Development.";
            return development_allowed;
        }
        if (DevelopmentBypass)
        {
            reason = Message;
            return true;
        }
        if (Document == null)
        {
            reason = Message;
            return false;
        }
        // Document expiry is checked again at call time because a snapshot validated earlier can
        // outlive its expiry.
        if (Document.ExpiresAtUtc is { } expiresAt && now >= expiresAt)
        {
            reason = "The cached extension entitlement has expired and must be refreshed online.";
            return false;
        }
        ExtensionEntitlement? entitlement = Document.Extensions.FirstOrDefault(
            item => string.Equals(item.Id, entitlementId, StringComparison.OrdinalIgnoreCase));
        if (entitlement == null)
        {
            reason = $"No active entitlement was found for '{entitlementId}'.";
            return false;
        }
        if (entitlement.ExpiresAtUtc is { } moduleExpiresAt && now >= moduleExpiresAt)
        {
            reason = $"The entitlement for '{entitlementId}' has expired.";
            return false;
        }
        // An unparsable bound counts as a refusal rather than as an open range.
        if (!string.IsNullOrWhiteSpace(entitlement.MinimumVersion)
            && (!Version.TryParse(entitlement.MinimumVersion, out Version? minimum) || moduleVersion < minimum))
        {
            reason = $"Module version {moduleVersion} is below the entitled version range.";
            return false;
        }
        if (!string.IsNullOrWhiteSpace(entitlement.MaximumVersionExclusive)
            && (!Version.TryParse(entitlement.MaximumVersionExclusive, out Version? maximum)
                || moduleVersion >= maximum))
        {
            reason = $"Module version {moduleVersion} is outside the entitled version range.";
            return false;
        }
        reason = "The module entitlement is active.";
        return true;
    }
    /// <summary>Returns the earliest expiration that applies to the module entitlement, if any.</summary>
    public DateTimeOffset? GetEffectiveExpiration(string entitlementId)
    {
        if (developmentEntitlements.TryGetValue(entitlementId, out ExtensionEntitlementSnapshot? development))
            return development.GetEffectiveExpiration(entitlementId);
        if (DevelopmentBypass || Document == null)
            return null;
        DateTimeOffset? moduleExpiration = Document.Extensions.FirstOrDefault(
            item => string.Equals(item.Id, entitlementId, StringComparison.OrdinalIgnoreCase))?.ExpiresAtUtc;
        if (Document.ExpiresAtUtc == null)
            return moduleExpiration;
        if (moduleExpiration == null)
            return Document.ExpiresAtUtc;
        return Document.ExpiresAtUtc <= moduleExpiration
            ? Document.ExpiresAtUtc
            : moduleExpiration;
    }
    /// <summary>Returns whether the cached grant should be renewed before the session relies on it.</summary>
    public bool IsRefreshDue(DateTimeOffset now) =>
        Document?.RefreshAfterUtc is not { } refreshAfter || now >= refreshAfter;
    /// <summary>
    /// Rooted paths are only normalized; relative ones are joined to the content root, e.g. "/app"
    /// plus "CustomerExtensions/entitlements.json" gives
    /// "/app/CustomerExtensions/entitlements.json".
    /// </summary>
    internal static string ResolveContentPath(string contentRoot, string configuredPath) =>
        Path.IsPathRooted(configuredPath)
            ? Path.GetFullPath(configuredPath)
            : Path.GetFullPath(Path.Combine(contentRoot, configuredPath));
                /// <summary>
                /// Applies structural, time, catalog, version and ownership checks in sequence and
                /// returns an Invalid snapshot at the first failure, keeping the signer thumbprint
                /// on it. The null Extensions and Catalog lists are replaced with empty ones on the
                /// document itself before any check reads them.
                /// </summary>
                private static ExtensionEntitlementSnapshot ValidateDocument(
            ExtensionEntitlementDocument? document,
            string expectedCompanyId,
            string? expectedInstallationId,
            bool requireInstallationBinding,
            string? signerThumbprint,
            DateTimeOffset checkTime,
            ExtensionMarketplaceTrustSnapshot? marketplaceTrust = null)
    {
        if (document == null || document.SchemaVersion is < 1 or > 3)
            return Invalid("The extension entitlement document schema is not supported.", signerThumbprint);
        document.Extensions ??= [];
        document.Catalog ??= [];
        // Schema 1 documents are acceptable only where installation binding is not required.
        if (requireInstallationBinding && document.SchemaVersion < 2)
            return Invalid("Online extension entitlements must use schema version 2 or later.", signerThumbprint);
        if (document.SchemaVersion >= 2 && (document.RefreshAfterUtc == null || document.ExpiresAtUtc == null))
            return Invalid("Online extension entitlements must include refresh and expiration times.", signerThumbprint);
        // Issue times up to five minutes after checkTime are tolerated. With checkTime 12:00, an
        // issue time of 12:04 passes and 12:06 fails; an unset (default) issue time always fails.
        if (document.IssuedAtUtc == default || document.IssuedAtUtc > checkTime.AddMinutes(5))
            return Invalid("The extension entitlement issue time is invalid.", signerThumbprint);
        if (document.RefreshAfterUtc is { } refreshAfter && refreshAfter <= document.IssuedAtUtc)
            return Invalid("The extension entitlement refresh time is invalid.", signerThumbprint);
        if (document.ExpiresAtUtc is { } expiresAt && expiresAt <= document.IssuedAtUtc)
            return Invalid("The extension entitlement expiration time is invalid.", signerThumbprint);
        if (document.Extensions.Any(item => string.IsNullOrWhiteSpace(item.Id)))
            return Invalid("Every extension entitlement must have an ID.", signerThumbprint);
        // IDs are grouped case-insensitively, so "Sales" and "sales" count as duplicates, matching
        // the case-insensitive lookups in IsEntitled.
        if (document.Extensions.GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase).Any(group => group.Count() > 1))
            return Invalid("The extension entitlement document contains duplicate IDs.", signerThumbprint);
        if (document.Catalog.Any(item => string.IsNullOrWhiteSpace(item.Id)))
            return Invalid("Every extension catalog item must have an ID.", signerThumbprint);
        if (document.Catalog.GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase).Any(group => group.Count() > 1))
            return Invalid("The extension entitlement catalog contains duplicate IDs.", signerThumbprint);
        HashSet<string> entitledIds = document.Extensions
            .Select(item => item.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Every catalog item must also be entitled, have a display name, a parseable version and
        // minimum host version, a maximum host version above the minimum when set, at least one
        // database provider and a positive size. SupportedDatabaseProviders is set to an empty
        // list first, so a missing list fails the count check rather than throwing.
        foreach (ExtensionEntitlementCatalogItem item in document.Catalog)
        {
            item.SupportedDatabaseProviders ??= [];
            bool valid = entitledIds.Contains(item.Id)
                && !string.IsNullOrWhiteSpace(item.DisplayName)
                && Version.TryParse(item.Version, out Version? version)
                && Version.TryParse(item.MinimumHostVersion, out Version? minimumHost)
                && (string.IsNullOrWhiteSpace(item.MaximumHostVersionExclusive)
                    || (Version.TryParse(item.MaximumHostVersionExclusive, out Version? maximumHost)
                        && maximumHost > minimumHost))
                && item.SupportedDatabaseProviders.Count > 0
                && item.PackageSize > 0
                && new string((item.PackageSha256 ?? string.Empty).Where(Uri.IsHexDigit).ToArray()) is { Length: 64 }
                && (document.SchemaVersion < 3
                    || new string((item.PackageSignerThumbprint ?? string.Empty).Where(Uri.IsHexDigit).ToArray()) is { Length: 40 });
            if (!valid)
                return Invalid("The extension entitlement catalog contains invalid package metadata.", signerThumbprint);
        }
        foreach (ExtensionEntitlement entitlement in document.Extensions)
        {
            if (!TryValidateVersionRange(entitlement, out string error))
                return Invalid(error, signerThumbprint);
        }
        // Both sides are trimmed and compared ignoring case, while the installation ID check below
        // is trimmed but case-sensitive.
        if (string.IsNullOrWhiteSpace(document.CompanyId)
            || !string.Equals(document.CompanyId.Trim(), expectedCompanyId.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return Invalid("The extension entitlements are not issued to this WebReports Company ID.", signerThumbprint);
        }
        if (requireInstallationBinding
            && (string.IsNullOrWhiteSpace(document.InstallationId)
                || !string.Equals(document.InstallationId.Trim(), (expectedInstallationId ?? string.Empty).Trim(), StringComparison.Ordinal)))
        {
            return Invalid("The extension entitlements are not issued to this WebReports installation.", signerThumbprint);
        }
        // Expiry is checked last against checkTime, so an expired but otherwise well-formed
        // document gets this specific message.
        if (document.ExpiresAtUtc is { } accessExpiresAt && checkTime >= accessExpiresAt)
            return Invalid("The cached extension entitlement has expired and must be refreshed online.", signerThumbprint);
        string message = requireInstallationBinding
            ? "The encrypted, installation-bound extension entitlements are valid."
            : "The signed development extension entitlements are valid.";
        return new ExtensionEntitlementSnapshot(
            document,
            false,
            message,
            signerThumbprint,
            marketplaceTrust);
    }
    /// <summary>
    /// Missing bounds are allowed, but a bound that is present must parse, and when both are
    /// present the minimum must be strictly below the exclusive maximum. For example, "2.0" to
    /// "2.0" is rejected as empty.
    /// </summary>
    private static bool TryValidateVersionRange(ExtensionEntitlement entitlement, out string error)
    {
        Version? minimum = null;
        Version? maximum = null;
        if (!string.IsNullOrWhiteSpace(entitlement.MinimumVersion)
            && !Version.TryParse(entitlement.MinimumVersion, out minimum))
        {
            error = $"The minimum version for entitlement '{entitlement.Id}' is invalid.";
            return false;
        }
        if (!string.IsNullOrWhiteSpace(entitlement.MaximumVersionExclusive)
            && !Version.TryParse(entitlement.MaximumVersionExclusive, out maximum))
        {
            error = $"The maximum version for entitlement '{entitlement.Id}' is invalid.";
            return false;
        }
        if (minimum != null && maximum != null && minimum >= maximum)
        {
            error = $"The version range for entitlement '{entitlement.Id}' is empty.";
            return false;
        }
        error = string.Empty;
        return true;
    }
}
