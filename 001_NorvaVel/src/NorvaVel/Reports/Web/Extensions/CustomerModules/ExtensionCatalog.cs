/*
 * Tracks each discovered report extension package and answers status and access questions about
 * it. Each `ExtensionDescriptor` holds mutable load state behind its own lock and hands out
 * immutable snapshots. `ExtensionCatalog` indexes descriptors by id and reads them only through
 * those snapshots, so an Active module whose entitlement expiry has passed reads as Disabled
 * everywhere without its stored status changing. `ApplyEntitlements` moves loaded modules between
 * Disabled and Configured from an entitlement snapshot, and the internal filters expose which
 * modules still await schema activation.
 */
using System.Reflection;
using System.Security.Claims;
using NorvaVel.Reports.Extensibility;

namespace NorvaVel.Reports.Web.Extensions.CustomerModules;

public sealed record ExtensionDescriptorSnapshot(
    string Id,
    string DisplayName,
    string? Version,
    ExtensionLoadStatus Status,
    string StatusDetail,
    string? SignerThumbprint,
    DateTimeOffset? EntitlementExpiresAtUtc,
    string PackageRoot,
    IReadOnlyList<string> Warnings,
    WebReportsExtensionManifest? Manifest);

internal sealed class ExtensionDescriptor
{
    /// <summary>
    /// Guards Status, StatusDetail and the warning list so that a status and its detail are always
    /// read and written as a pair.
    /// </summary>
    private readonly object sync = new();
    private readonly List<string> warnings = new();

    public required string Id { get; set; }
    public required string PackageRoot { get; init; }
    public WebReportsExtensionManifest? Manifest { get; set; }
    public ExtensionLoadStatus Status { get; private set; }
    public string StatusDetail { get; private set; } = "Discovered.";
    public string? SignerThumbprint { get; set; }
    public DateTimeOffset? EntitlementExpiresAtUtc { get; set; }
    public Assembly? Assembly { get; set; }
    public IWebReportsExtension? EntryPoint { get; set; }

    public void SetStatus(ExtensionLoadStatus status, string detail)
    {
        lock (sync)
        {
            Status = status;
            StatusDetail = detail;
        }
    }

    public void AddWarning(string warning)
    {
        if (string.IsNullOrWhiteSpace(warning))
            return;
        lock (sync)
        {
            // Ordinal duplicate check, so repeated calls with the same text keep a single entry,
            // while text differing only by case is kept twice.
            if (!warnings.Contains(warning, StringComparer.Ordinal))
                warnings.Add(warning);
        }
    }

    public ExtensionDescriptorSnapshot Snapshot()
    {
        lock (sync)
        {
            var status = Status;
            var detail = StatusDetail;
            // Expiry is applied only to the returned copy, and the comparison uses >=. With an
            // expiry of 10:00 UTC, a snapshot taken at exactly 10:00 already reports Disabled.
            if (status == ExtensionLoadStatus.Active
                && EntitlementExpiresAtUtc.HasValue
                && DateTimeOffset.UtcNow >= EntitlementExpiresAtUtc.Value)
            {
                status = ExtensionLoadStatus.Disabled;
                detail = "The extension entitlement has expired.";
            }
            return new ExtensionDescriptorSnapshot(
                Id,
                Manifest?.DisplayName ?? Id,
                Manifest?.Version,
                status,
                detail,
                SignerThumbprint,
                EntitlementExpiresAtUtc,
                PackageRoot,
                warnings.ToArray(),
                Manifest);
        }
    }
}

public sealed class ExtensionCatalog
{
    private readonly ExtensionDescriptor[] descriptors;
    private readonly Dictionary<string, ExtensionDescriptor> descriptorsById;

    internal ExtensionCatalog(IEnumerable<ExtensionDescriptor> descriptors)
    {
        this.descriptors = descriptors.ToArray();
        // Ids that differ only by case collapse to the first descriptor for lookups, but every
        // descriptor, duplicates included, still appears in GetAll.
        descriptorsById = this.descriptors
            .GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
    }

    public IReadOnlyList<ExtensionDescriptorSnapshot> GetAll()
    {
        return descriptors
            .Select(item => item.Snapshot())
            .OrderBy(item => item.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public bool TryGet(string moduleId, out ExtensionDescriptorSnapshot? descriptor)
    {
        if (descriptorsById.TryGetValue(moduleId, out var item))
        {
            descriptor = item.Snapshot();
            return true;
        }
        descriptor = null;
        return false;
    }

    public bool IsActive(string moduleId)
    {
        return descriptorsById.TryGetValue(moduleId, out var descriptor)
            && descriptor.Snapshot().Status == ExtensionLoadStatus.Active;
    }

    public bool UserCanAccess(string moduleId, ClaimsPrincipal? user, IEnumerable<string>? additionalRoles = null)
    {
        // An anonymous or missing user, an unknown id, a module that is not Active (expired
        // entitlements count as not Active), or a module without a manifest is denied before any
        // role check.
        if (user?.Identity?.IsAuthenticated != true || !TryGet(moduleId, out var snapshot)
            || snapshot!.Status != ExtensionLoadStatus.Active || snapshot.Manifest == null)
        {
            return false;
        }

        if (snapshot.Manifest.AllowAdministrators && user.IsInRole("Admin"))
            return true;

        var roles = snapshot.Manifest.RequiredRoles
            .Where(role => !string.IsNullOrWhiteSpace(role))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // The manifest roles and the caller's additional roles are each any-of, and both lists
        // must be satisfied. With RequiredRoles ["Sales"] and additionalRoles ["Finance"], a user
        // who is only in Sales is refused. An empty list after blank entries are removed imposes
        // no condition.
        if (roles.Length > 0 && !roles.Any(user.IsInRole))
            return false;

        var menuRoles = (additionalRoles ?? Array.Empty<string>())
            .Where(role => !string.IsNullOrWhiteSpace(role))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return menuRoles.Length == 0 || menuRoles.Any(user.IsInRole);
    }

    /// <summary>
    /// Lists loaded modules still waiting for schema activation; Disabled is included so modules
    /// re-enabled by entitlements are picked up again. A module disabled in configuration was never
    /// loaded (no entry point) and is left out.
    /// </summary>
    internal IEnumerable<ExtensionDescriptor> ConfiguredDescriptors =>
        LoadedDescriptors.Where(item =>
        {
            // Reads the snapshot status, so an Active module whose entitlement has expired counts
            // as Disabled here and is listed again.
            var status = item.Snapshot().Status;
            return status is ExtensionLoadStatus.Configured or ExtensionLoadStatus.Disabled;
        });

    /// <summary>
    /// Loaded modules that have not failed, whatever their activation state: those that can be or
    /// become Active.
    /// </summary>
    internal IEnumerable<ExtensionDescriptor> LoadedDescriptors =>
        descriptors.Where(item => item.EntryPoint != null && item.Snapshot().Status != ExtensionLoadStatus.Failed);

    internal void SetStatus(string moduleId, ExtensionLoadStatus status, string detail)
    {
        if (descriptorsById.TryGetValue(moduleId, out var descriptor))
            descriptor.SetStatus(status, detail);
    }

    internal void AddWarning(string moduleId, string warning)
    {
        if (descriptorsById.TryGetValue(moduleId, out var descriptor))
            descriptor.AddWarning(warning);
    }

    internal void ApplyEntitlements(ExtensionEntitlementSnapshot entitlements, DateTimeOffset now)
    {
        foreach (var descriptor in descriptors.Where(item =>
            item.EntryPoint != null
            && item.Manifest != null
            && item.Snapshot().Status != ExtensionLoadStatus.Failed))
        {
            var manifest = descriptor.Manifest!;
            // A blank Entitlement falls back to the manifest id as the entitlement key.
            var entitlementId = string.IsNullOrWhiteSpace(manifest.Entitlement) ? manifest.Id : manifest.Entitlement;
            var version = Version.Parse(manifest.Version);
            if (!entitlements.IsEntitled(entitlementId, version, now, out var reason))
            {
                // The expiry is stored even when the module is refused, so snapshots can still
                // report it.
                descriptor.EntitlementExpiresAtUtc = entitlements.GetEffectiveExpiration(entitlementId);
                descriptor.SetStatus(ExtensionLoadStatus.Disabled, reason!);
                continue;
            }

            // The new expiry is set before the status check below. A renewed Active module then
            // reads as Active again instead of being reset to Configured.
            descriptor.EntitlementExpiresAtUtc = entitlements.GetEffectiveExpiration(entitlementId);
            if (descriptor.Snapshot().Status == ExtensionLoadStatus.Disabled)
                descriptor.SetStatus(ExtensionLoadStatus.Configured, "The extension entitlement is active; schema activation is pending.");
            // Development grants still enable the module but leave their reason as a visible
            // warning. A null reason is ignored by AddWarning.
            if (entitlements.DevelopmentBypass || entitlements.HasDevelopmentEntitlement(entitlementId))
                descriptor.AddWarning(reason!);
        }
    }
}
