using System.Text.Json;

namespace NorvaVel.Reports.Extensibility;

/// <summary>
/// The package's extension.json, read with System.Text.Json and case-insensitive property names,
/// so the JSON uses the camel-cased property names (schemaVersion, id, entryAssembly, ...).
/// </summary>
public sealed class WebReportsExtensionManifest
{
    public int SchemaVersion { get; set; }
    public string Id { get; set; }
    public string Version { get; set; }
    public string DisplayName { get; set; }
    public string MinimumHostVersion { get; set; }
    public string? MaximumHostVersionExclusive { get; set; }
    public List<string> SupportedDatabaseProviders { get; set; } = [];
    public string EntryAssembly { get; set; }
    public string EntryType { get; set; }
    /// <summary>
    /// The entitlement key; when blank, the module ID is used.
    /// </summary>
    public string? Entitlement { get; set; }
    public bool AllowAdministrators { get; set; }
    public List<string> RequiredRoles { get; set; } = [];
    public List<ExtensionNavigationItem> Navigation { get; set; } = [];
    public List<ExtensionPermissionDefinition> Permissions { get; set; } = [];
    public List<ExtensionConnectionRequirement> Connections { get; set; } = [];
    public int SettingsSchemaVersion { get; set; }
    public List<ExtensionSettingDefinition> Settings { get; set; } = [];
    public List<ExtensionJobDefinition> Jobs { get; set; } = [];
    public ExtensionSchemaDefinition? Schema { get; set; }
    /// <summary>
    /// Package-relative path with '/' separators mapped to the file's SHA-256 in hex.
    /// </summary>
    public Dictionary<string, string> Files { get; set; } = new();
}

public sealed class ExtensionNavigationItem
{
    public string Id { get; set; }
    public string Text { get; set; }
    /// <summary>
    /// Must be /Extensions/{moduleId} or lie below it.
    /// </summary>
    public string Route { get; set; }
    public string? RequiredPermission { get; set; }
    public List<string> RequiredRoles { get; set; } = [];
}

public sealed class ExtensionPermissionDefinition
{
    public string Id { get; set; }
    public string DisplayName { get; set; }
    public string Group { get; set; }
    public int Order { get; set; }
    public bool GrantedToRequiredRolesByDefault { get; set; }
}

/// <summary>
/// A named connection the administrator maps to a WebReports Connection Profile.
/// </summary>
public sealed class ExtensionConnectionRequirement
{
    public string Name { get; set; }
    public bool Required { get; set; }
    public bool AllowBackgroundUse { get; set; }
}

public sealed class ExtensionJobDefinition
{
    public string Id { get; set; }
    public int IntervalMinutes { get; set; }
    public int TimeoutMinutes { get; set; }
}

public sealed class ExtensionSchemaDefinition
{
    /// <summary>
    /// Must equal WRX_ plus the upper-cased module ID with runs of other characters as '_', plus
    /// '_' (e.g. "acme.sales-kit" gives "WRX_ACME_SALES_KIT_").
    /// </summary>
    public string TablePrefix { get; set; }
    public List<ExtensionSchemaMigration> Migrations { get; set; } = [];
}

public sealed class ExtensionSchemaMigration
{
    public string Id { get; set; }
    public string Provider { get; set; }
    /// <summary>
    /// Package-relative path of the .sql script.
    /// </summary>
    public string Path { get; set; }
}

public sealed class ExtensionSettingDefinition
{
    public string Key { get; set; }
    public string DisplayName { get; set; }
    /// <summary>
    /// One of <see cref="ExtensionSettingTypes.Supported"/>.
    /// </summary>
    public string Type { get; set; }
    public bool Required { get; set; }
    public JsonElement? DefaultValue { get; set; }
    public decimal? Minimum { get; set; }
    public decimal? Maximum { get; set; }
    public List<string> AllowedValues { get; set; } = [];
    /// <summary>
    /// One of <see cref="ExtensionSettingChoiceSources.Supported"/>, for choice settings.
    /// </summary>
    public string? ChoiceSource { get; set; }
    /// <summary>
    /// Key of another time setting this time must follow.
    /// </summary>
    public string? MustBeAfterSetting { get; set; }
    /// <summary>
    /// Default for a time setting: the MustBeAfterSetting value plus this many minutes.
    /// </summary>
    public int? DefaultOffsetMinutes { get; set; }
}

public static class ExtensionSettingTypes
{
    public static IReadOnlySet<string> Supported { get; } = new HashSet<string>(
        ["string", "integer", "decimal", "boolean", "date", "time", "string-list", "choice"],
        StringComparer.OrdinalIgnoreCase);
}

public static class ExtensionSettingChoiceSources
{
    /// <summary>
    /// "openai-models" lists the OpenAI models available with the host's configured API key.
    /// </summary>
    public static IReadOnlySet<string> Supported { get; } = new HashSet<string>(
        ["openai-models"],
        StringComparer.OrdinalIgnoreCase);
}
