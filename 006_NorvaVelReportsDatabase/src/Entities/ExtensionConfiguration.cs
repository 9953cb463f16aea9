/*
 * Sealed entity holding an extension's settings, connections and role mappings as JSON text, with
 * a settings schema version, a revision string, and who last updated it and when, in UTC.
 */
using System;

namespace NorvaVel.Reports.Database.Entities;

public sealed class ExtensionConfiguration
{
    public string ExtensionId { get; set; }
    public int SettingsSchemaVersion { get; set; }
    public string SettingsJson { get; set; }
    public string ConnectionsJson { get; set; }
    public string RoleMappingsJson { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public string UpdatedBy { get; set; }
    public string Revision { get; set; }
}
