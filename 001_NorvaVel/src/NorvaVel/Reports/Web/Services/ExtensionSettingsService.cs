/*
 * Loads and saves per-module extension settings and Connection Profile mappings, checking every
 * value against the module's manifest from the catalog. GetAsync merges the stored JSON with
 * manifest defaults into editor strings. It returns them with choice lists, profiles and the
 * current revision. SaveAsync converts and validates all submitted values, collecting every error
 * before it throws, and then writes the JSON back. The revision string acts as an optimistic
 * concurrency token: the value GetAsync returns must be passed back to SaveAsync, and each
 * successful save replaces it with a new GUID.
 */
using System.Globalization;
using System.Text.Json;
using NorvaVel.Reports.Core.Models.Options;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Database.Entities;
using NorvaVel.Reports.Extensibility;
using NorvaVel.Reports.Web.Extensions.CustomerModules;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace NorvaVel.Reports.Web.Services;

public sealed class ExtensionSettingsService {
    /// <summary>
    /// Compact JSON, used both to read and to write the stored settings and connection columns.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };
    private readonly WebReportsDatabaseContext dbContext;
    private readonly ExtensionCatalog catalog;
    private readonly APISettingsOptions apiSettings;
    private readonly ILogger<ExtensionSettingsService> logger;

    public ExtensionSettingsService(WebReportsDatabaseContext dbContext, ExtensionCatalog catalog, IOptionsSnapshot<APISettingsOptions> apiSettings, ILogger<ExtensionSettingsService> logger) {
        this.dbContext = dbContext;
        this.catalog = catalog;
        // The snapshot value is read once here, and ResolveChoices passes it on when it builds a
        // dynamic choice list.
        this.apiSettings = apiSettings.Value;
        this.logger = logger;
    }

    /// <summary>
    /// An unknown module throws from GetManifest before any database access. Stored JSON that fails
    /// to parse does not throw: it is logged, a user-facing message goes into loadError, and the
    /// affected data falls back to empty so that defaults are shown instead.
    /// </summary>
    public async Task<ExtensionSettingsEditorSnapshot> GetAsync(string moduleId, CancellationToken cancellationToken = default) {
        var manifest = GetManifest(moduleId);
        var configuration = await dbContext.ExtensionConfigurations.AsNoTracking().SingleOrDefaultAsync(item => item.ExtensionId == moduleId, cancellationToken).ConfigureAwait(false);
        Dictionary<string, JsonElement> persisted = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, int> persistedConnections = new(StringComparer.OrdinalIgnoreCase);
        string? loadError = null;
        if (configuration is not null && !string.IsNullOrWhiteSpace(configuration.SettingsJson)) {
            try {
                persisted = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(configuration.SettingsJson, JsonOptions) ?? new(StringComparer.OrdinalIgnoreCase);
            } catch (JsonException exception) {
                loadError = "The saved settings are invalid. Shipped defaults are shown until the configuration is saved again.";
                logger.LogError(exception, "Stored extension settings JSON is invalid. Module={ModuleId}.", moduleId);
            }
        }
        if (configuration is not null && !string.IsNullOrWhiteSpace(configuration.ConnectionsJson)) {
            try {
                persistedConnections = JsonSerializer.Deserialize<Dictionary<string, int>>(configuration.ConnectionsJson, JsonOptions) ?? new(StringComparer.OrdinalIgnoreCase);
            } catch (JsonException exception) {
                // Appended so that when both columns are invalid, the user sees both messages.
                loadError = AppendLoadError(loadError, "The saved Connection Profile mappings are invalid.");
                logger.LogError(exception, "Stored extension connection JSON is invalid. Module={ModuleId}.", moduleId);
            }
        }

        var editorValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Each setting takes the first value found in this order: the persisted value, a time
        // derived from an earlier setting, the manifest default, then empty. The derived step
        // reads the editorValues filled so far, so it only works when the setting it depends on
        // comes earlier in manifest.Settings.
        foreach (var definition in manifest.Settings) {
            if (persisted.TryGetValue(definition.Key, out var value)) {
                editorValues[definition.Key] = ToEditorValue(value, definition.Type);
            } else if (TryGetDerivedTimeDefault(definition, editorValues, out var derivedValue)) {
                editorValues[definition.Key] = derivedValue;
            } else if (definition.DefaultValue is { } defaultValue) {
                editorValues[definition.Key] = ToEditorValue(defaultValue, definition.Type);
            } else {
                editorValues[definition.Key] = string.Empty;
            }
        }

        // Only choice-type settings get a list, and a dynamic source is fetched again on every
        // call.
        var choiceValues = manifest.Settings.Where(definition => String.Equals(definition.Type, "choice", StringComparison.OrdinalIgnoreCase))
            .ToDictionary(definition => definition.Key, definition => ResolveChoices(definition), StringComparer.OrdinalIgnoreCase);
        // Profiles are sorted by name for the picker, and this list is not filtered by module.
        var profiles = await dbContext.ConnectionProfiles.AsNoTracking().OrderBy(profile => profile.ProfileName)
            .Select(profile => new ExtensionConnectionProfileOption(profile.ConnectionProfileId, profile.ProfileName))
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);
        // Profile ids are sent out as invariant strings so they match the option ids and pass
        // SaveAsync's digit-only parse. Connections with no mapping show as empty.
        var connectionValues = manifest.Connections.ToDictionary(
            connection => connection.Name,
            connection => persistedConnections.TryGetValue(connection.Name, out var profileId) ? profileId.ToString(CultureInfo.InvariantCulture) : string.Empty,
            StringComparer.OrdinalIgnoreCase);

        // Revision is empty when no row exists yet, and SaveAsync accepts an empty revision only
        // in that case.
        return new ExtensionSettingsEditorSnapshot(
            configuration is not null,
            configuration?.Revision ?? string.Empty,
            configuration?.UpdatedAtUtc,
            configuration?.UpdatedBy,
            editorValues,
            choiceValues,
            connectionValues,
            profiles,
            loadError);
    }

    /// <summary>
    /// Validates everything before touching the stored row. It throws
    /// ExtensionSettingsValidationException carrying every message at once, so nothing is written
    /// unless all settings and connections pass. Keys in the inputs that the manifest does not name
    /// are ignored, and a missing key is treated like empty input.
    /// </summary>
    public async Task SaveAsync(string moduleId, string expectedRevision, IReadOnlyDictionary<string, string> inputs, IReadOnlyDictionary<string, string> connectionInputs, string? updatedBy, CancellationToken cancellationToken = default) {
        var manifest = GetManifest(moduleId);
        var errors = new List<string>();
        var settings = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var definition in manifest.Settings) {
            inputs.TryGetValue(definition.Key, out var input);
            var allowedValues = ResolveChoices(definition);
            // A failed conversion leaves the key out of settings, which also skips any ordering
            // check below that involves it.
            if (!TryConvert(definition, allowedValues, input, out var value, out var error)) {
                errors.Add(error!);
                continue;
            }
            settings[definition.Key] = value;
        }
        // A setting with MustBeAfterSetting must hold a time strictly later than the setting it
        // names. The check runs only when both values are present and parse as HH:mm. Example:
        // dependency 09:00 with this setting at 09:00 gives an error, while 09:30 passes.
        foreach (var definition in manifest.Settings.Where(item => !String.IsNullOrWhiteSpace(item.MustBeAfterSetting))) {
            var dependency = manifest.Settings.FirstOrDefault(item => String.Equals(item.Key, definition.MustBeAfterSetting, StringComparison.OrdinalIgnoreCase));
            if (dependency is { } &&
                settings.TryGetValue(definition.Key, out var value) && settings.TryGetValue(dependency.Key, out var relatedValue) &&
                value is string start && relatedValue is string end &&
                TimeOnly.TryParseExact(start, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var startValue) &&
                TimeOnly.TryParseExact(end, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var endValue) &&
                startValue <= endValue) {
                errors.Add($"{definition.DisplayName} must be after {dependency.DisplayName}.");
            }
        }

        // All profile ids are loaded once, so each connection is checked against a set instead of
        // a query per name.
        IReadOnlyList<int> availableProfileIds = await dbContext.ConnectionProfiles.AsNoTracking()
            .Select(profile => profile.ConnectionProfileId)
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);
        var availableProfileIdSet = availableProfileIds.ToHashSet();
        var connections = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var connection in manifest.Connections) {
            connectionInputs.TryGetValue(connection.Name, out var input);
            var value = input?.Trim() ?? string.Empty;
            if (value.Length == 0) {
                if (connection.Required) {
                    errors.Add($"{connection.Name} requires a Connection Profile.");
                }
                continue;
            }
            // NumberStyles.None accepts digits only, so "+3", "-1" and "1,000" are rejected, as
            // are ids not in the profile table.
            if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var connectionProfileId) || !availableProfileIdSet.Contains(connectionProfileId)) {
                errors.Add($"{connection.Name} must use an available Connection Profile.");
                continue;
            }
            connections[connection.Name] = connectionProfileId;
        }

        if (errors.Count > 0) {
            throw new ExtensionSettingsValidationException(errors);
        }

        // Loaded with tracking, unlike in GetAsync, because this row is modified and saved.
        var entity = await dbContext.ExtensionConfigurations.SingleOrDefaultAsync(item => item.ExtensionId == moduleId, cancellationToken).ConfigureAwait(false);
        var submittedRevision = expectedRevision?.Trim() ?? string.Empty;
        // With no row yet, only an empty revision is accepted. With a row, the revision must match
        // exactly under ordinal comparison. Any other case is raised as
        // ExtensionSettingsConflictException before anything is written.
        if ((entity is null && submittedRevision.Length > 0) || (entity is not null && !String.Equals(entity.Revision, submittedRevision, StringComparison.Ordinal))) {
            throw new ExtensionSettingsConflictException();
        }
        if (entity is null) {
            entity = new ExtensionConfiguration { ExtensionId = moduleId };
            dbContext.ExtensionConfigurations.Add(entity);
        }
        // Records the schema version of the manifest that validated these values.
        entity.SettingsSchemaVersion = manifest.SettingsSchemaVersion;
        entity.SettingsJson = JsonSerializer.Serialize(settings, JsonOptions);
        entity.ConnectionsJson = JsonSerializer.Serialize(connections, JsonOptions);
        // Existing role mappings are kept, and a new row gets an empty JSON object.
        entity.RoleMappingsJson ??= "{}";
        entity.UpdatedAtUtc = DateTime.UtcNow;
        entity.UpdatedBy = String.IsNullOrWhiteSpace(updatedBy) ? null : updatedBy.Trim();
        // A new token on each save, so a second editor still holding the old revision fails the
        // check above.
        entity.Revision = Guid.NewGuid().ToString("D");
        try {
            await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        } catch (DbUpdateConcurrencyException) {
            throw new ExtensionSettingsConflictException();
        }
    }

    /// <summary>
    /// Throws ArgumentException for a blank id, and KeyNotFoundException when the catalog has no
    /// entry or the entry has no manifest.
    /// </summary>
    private WebReportsExtensionManifest GetManifest(string moduleId) {
        ArgumentException.ThrowIfNullOrWhiteSpace(moduleId);
        if (!catalog.TryGet(moduleId, out var descriptor) || descriptor.Manifest is null) {
            throw new KeyNotFoundException($"Extension '{moduleId}' is not installed.");
        }
        return descriptor.Manifest;
    }

    /// <summary>
    /// An empty optional value passes as empty for text types and is stored as null for integer,
    /// decimal, boolean, date, time and choice.
    /// </summary>
    private static bool TryConvert(ExtensionSettingDefinition definition, IReadOnlyList<string> allowedValues, string? input, out object? value, out string? error) {
        // Input is trimmed first, so whitespace-only input counts as empty, and surrounding spaces
        // are never stored.
        string trimmed = input?.Trim() ?? string.Empty;
        value = null; error = null;
        // Required is checked before type, so an empty required field always reports "is
        // required".
        if (definition.Required && trimmed.Length == 0) { error = $"{definition.DisplayName} is required."; return false; }
        // A string-list, by contrast, falls through and becomes an empty array.
        if (trimmed.Length == 0 && new[] { "integer", "decimal", "boolean", "time", "choice" }.Contains(definition.Type, StringComparer.OrdinalIgnoreCase)) { value = null; return true; }
        if (String.Equals(definition.Type, "integer", StringComparison.OrdinalIgnoreCase)) {
            if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)) { error = $"{definition.DisplayName} must be a whole number."; return false; }
            // The int widens to decimal for the shared range check.
            if (!WithinRange(definition, number, out error)) return false;
            value = number;
        } else if (String.Equals(definition.Type, "decimal", StringComparison.OrdinalIgnoreCase)) {
            if (!decimal.TryParse(trimmed, NumberStyles.Number, CultureInfo.InvariantCulture, out var number)) { error = $"{definition.DisplayName} must be a number."; return false; }
            if (!WithinRange(definition, number, out error)) return false;
            value = number;
        } else if (String.Equals(definition.Type, "boolean", StringComparison.OrdinalIgnoreCase)) {
            if (!bool.TryParse(trimmed, out var flag)) { error = $"{definition.DisplayName} must be true or false."; return false; }
            value = flag;
        } else if (String.Equals(definition.Type, "date", StringComparison.OrdinalIgnoreCase)) {
            // Empty optional date input is stored as null.
            if (trimmed.Length == 0) { value = null; return true; }
            if (!DateOnly.TryParseExact(trimmed, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) { error = $"{definition.DisplayName} must be a valid date."; return false; }
            value = date;
        } else if (String.Equals(definition.Type, "time", StringComparison.OrdinalIgnoreCase)) {
            if (!TimeOnly.TryParseExact(trimmed, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)) { error = $"{definition.DisplayName} must be a valid time."; return false; }
            // Kept as an HH:mm string, which is the form that the ordering check in SaveAsync and
            // TryGetDerivedTimeDefault parse.
            value = time.ToString("HH:mm", CultureInfo.InvariantCulture);
        } else if (String.Equals(definition.Type, "string-list", StringComparison.OrdinalIgnoreCase)) {
            // Splits on line breaks and commas, trims, drops empties and removes duplicates
            // case-sensitively, keeping first-seen order: "a, b\nA,a" becomes ["a","b","A"].
            var parts = trimmed.Split(['\r', '\n', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Where(item => item.Length > 0).Distinct(StringComparer.Ordinal).ToArray();
            value = parts;
        } else if (String.Equals(definition.Type, "choice", StringComparison.OrdinalIgnoreCase)) {
            if (!allowedValues.Contains(trimmed, StringComparer.OrdinalIgnoreCase)) { error = $"{definition.DisplayName} must be one of the available choices."; return false; }
            // Matching ignores case, but the stored value uses the spelling from the allowed list:
            // input "daily" against "Daily" stores "Daily".
            value = allowedValues.First(item => String.Equals(item, trimmed, StringComparison.OrdinalIgnoreCase));
        } else {
            // Any other type name, including an unknown one, is stored as the trimmed text.
            value = trimmed;
        }
        return true;
    }

    private IReadOnlyList<string> ResolveChoices(ExtensionSettingDefinition definition) {
        // This choice source is resolved at call time from the API settings. Any other source uses
        // the manifest's static list.
        if (String.Equals(definition.ChoiceSource, "openai-models", StringComparison.OrdinalIgnoreCase)) {
            return OpenAiModelCatalog.GetAvailable(apiSettings, logger);
        }
        return definition.AllowedValues;
    }

    /// <summary>
    /// Joins the messages with a single space, so several load problems show as one message.
    /// </summary>
    private static string AppendLoadError(string? existing, string message) => String.IsNullOrWhiteSpace(existing) ? message : $"{existing} {message}";

    /// <summary>
    /// Both bounds are inclusive and each is optional. Example with Minimum 1 and Maximum 10: 0
    /// fails, while 1 and 10 pass.
    /// </summary>
    private static bool WithinRange(ExtensionSettingDefinition definition, decimal value, out string? error) {
        error = null;
        if (definition.Minimum is { } minimum && value < minimum) { error = $"{definition.DisplayName} must be at least {minimum}."; return false; }
        if (definition.Maximum is { } maximum && value > maximum) { error = $"{definition.DisplayName} must be no more than {maximum}."; return false; }
        return true;
    }

    /// <summary>
    /// Turns stored JSON into editor text. Null becomes empty and strings lose their quotes. A
    /// string-list array becomes one item per line, matching the split in TryConvert. Other kinds,
    /// such as numbers, use their JSON text.
    /// </summary>
    private static string ToEditorValue(JsonElement value, string settingType) {
        if (value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) return string.Empty;
        if (String.Equals(settingType, "string-list", StringComparison.OrdinalIgnoreCase) && value.ValueKind == JsonValueKind.Array) {
            return string.Join(Environment.NewLine, value.EnumerateArray().Select(item => item.ToString()));
        }
        return value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : value.ToString();
    }

    /// <summary>
    /// Gives an end time DefaultOffsetMinutes after the HH:mm value of MustBeAfterSetting, capped
    /// at 23:59. Example: start 22:30 with offset 120 gives 1350+120=1470, capped to 1439, so
    /// "23:59". It returns false when there is no parsable start or the result is not later than
    /// the start (start 23:59, or an offset of zero or less). The caller then falls back to the
    /// manifest default.
    /// </summary>
    private static bool TryGetDerivedTimeDefault(ExtensionSettingDefinition definition, IReadOnlyDictionary<string, string> editorValues, out string value) {
        value = string.Empty;
        if (definition.DefaultOffsetMinutes is null || String.IsNullOrWhiteSpace(definition.MustBeAfterSetting) || !editorValues.TryGetValue(definition.MustBeAfterSetting, out var startValue)
            || !TimeOnly.TryParseExact(startValue, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var start)) {
            return false;
        }
        var startMinutes = start.Hour * 60 + start.Minute;
        var endMinutes = Math.Min(startMinutes + definition.DefaultOffsetMinutes.Value, (23 * 60) + 59);
        if (endMinutes <= startMinutes) return false;
        // Formats minutes back to zero-padded HH:mm, for example 545 becomes "09:05".
        value = $"{endMinutes / 60:00}:{endMinutes % 60:00}";
        return true;
    }
}
