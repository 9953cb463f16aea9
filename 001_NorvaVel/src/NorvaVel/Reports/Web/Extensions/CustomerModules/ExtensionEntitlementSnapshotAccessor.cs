namespace NorvaVel.Reports.Web.Extensions.CustomerModules;

/// <summary>
/// Holds the entitlement snapshot in force for this process. The development grants given at
/// startup (empty outside Development) are joined to every snapshot that replaces it.
/// </summary>
public sealed class ExtensionEntitlementSnapshotAccessor
{
    private readonly IReadOnlyDictionary<string, ExtensionEntitlementSnapshot> developmentEntitlements;
    private ExtensionEntitlementSnapshot snapshot;

    public ExtensionEntitlementSnapshotAccessor(
        ExtensionEntitlementSnapshot snapshot,
        IReadOnlyDictionary<string, ExtensionEntitlementSnapshot>? developmentEntitlements)
    {
        this.developmentEntitlements = developmentEntitlements
            ?? new Dictionary<string, ExtensionEntitlementSnapshot>(StringComparer.OrdinalIgnoreCase);
        Update(snapshot);
    }

    public ExtensionEntitlementSnapshot Snapshot => Volatile.Read(ref snapshot);

    /// <summary>What the diagnostics page may show; no signature or key material.</summary>
    public State Current
    {
        get
        {
            var current = Snapshot;
            var document = current.Document;
            return new State(
                current.IsValid,
                current.Message,
                document?.CompanyId,
                document?.InstallationId,
                document?.IssuedAtUtc,
                document?.RefreshAfterUtc,
                document?.ExpiresAtUtc,
                current.MarketplaceTrust?.Document?.Sequence);
        }
    }

    public void Update(ExtensionEntitlementSnapshot value)
    {
        ArgumentNullException.ThrowIfNull(value);
        Volatile.Write(ref snapshot, value.WithDevelopmentEntitlements(developmentEntitlements));
    }

    public bool IsEntitled(string entitlementId, Version moduleVersion, DateTimeOffset now, out string reason)
        => Snapshot.IsEntitled(entitlementId, moduleVersion, now, out reason);

    public sealed record State(
        bool IsValid,
        string Message,
        string? CompanyId,
        string? InstallationId,
        DateTimeOffset? IssuedAtUtc,
        DateTimeOffset? RefreshAfterUtc,
        DateTimeOffset? ExpiresAtUtc,
        long? TrustSequence);
}
