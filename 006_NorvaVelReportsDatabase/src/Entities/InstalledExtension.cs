/*
 * Sealed entity recording an installed extension: display name, version, state, package SHA-256
 * and signer thumbprint, UTC install and update times, installer, whether a restart is needed, and
 * the last error text.
 */
using System;

namespace NorvaVel.Reports.Database.Entities;

public sealed class InstalledExtension
{
    public string ExtensionId { get; set; }
    public string DisplayName { get; set; }
    public string InstalledVersion { get; set; }
    public string State { get; set; }
    public string PackageSha256 { get; set; }
    public string PackageSignerThumbprint { get; set; }
    public DateTime InstalledAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public string InstalledBy { get; set; }
    public bool RestartRequired { get; set; }
    public string LastError { get; set; }
}
