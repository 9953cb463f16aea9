/*
 * Checks an extension package's manifest against the running host and the files on disk, and
 * collects every problem as a message instead of stopping at the first. Validate runs its checks
 * in a fixed sequence: identity, host version range, database provider, entry assembly, roles,
 * navigation, permissions, connections, settings, jobs, the optional schema, and finally file
 * hashes. The private helpers all append to the same error list. ResolvePath is shared, so the
 * containment check and the hashing resolve a name the same way. An empty result means the
 * manifest passed.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using NorvaVel.Reports.Extensibility;

namespace NorvaVel.Reports.Web.Extensions.CustomerModules;

public static partial class ExtensionManifestValidator
{
    /// <summary>
    /// On Windows, file sets compare names case-insensitively. Elsewhere "a.dll" and "A.dll" count
    /// as two different files.
    /// </summary>
    private static readonly StringComparer PathComparer = OperatingSystem.IsWindows()
        ? StringComparer.OrdinalIgnoreCase
        : StringComparer.Ordinal;

    /// <summary>
    /// packageRoot must be an existing directory, because ValidatePackageHashes enumerates it.
    /// Checks never short-circuit, so one bad field can add several messages.
    /// </summary>
    public static IReadOnlyList<string> Validate(
        WebReportsExtensionManifest manifest,
        string packageRoot,
        Version hostVersion,
        string databaseProvider)
    {
        var errors = new List<string>();
        if (manifest.SchemaVersion != 1)
        {
            errors.Add($"Manifest schema {manifest.SchemaVersion} is not supported.");
        }

        if (!ModuleIdRegex().IsMatch(manifest.Id ?? string.Empty))
        {
            errors.Add("The module ID must contain only lowercase letters, numbers, dots, underscores, or hyphens.");
        }

        if (!Version.TryParse(manifest.Version, out _))
        {
            errors.Add("The module version is not a valid four-part-compatible version.");
        }

        if (string.IsNullOrWhiteSpace(manifest.DisplayName))
        {
            errors.Add("The display name is required.");
        }

        // The host range is half-open: the minimum is inclusive and the maximum is exclusive. For
        // example, with minimum 2.0 and maximum 3.0, host 2.0 and host 2.9 pass, but host 3.0
        // fails.
        if (!Version.TryParse(manifest.MinimumHostVersion, out var minimum))
        {
            errors.Add("A valid minimum host version is required.");
        }
        else if (hostVersion < minimum)
        {
            errors.Add($"WebReports {hostVersion} is older than the required host version {minimum}.");
        }

        if (!string.IsNullOrWhiteSpace(manifest.MaximumHostVersionExclusive))
        {
            if (!Version.TryParse(manifest.MaximumHostVersionExclusive, out var maximum))
            {
                errors.Add("The maximum host version is invalid.");
            }
            else if (hostVersion >= maximum)
            {
                errors.Add($"WebReports {hostVersion} is outside the supported host range ending before {maximum}.");
            }
        }

        // Both sides go through NormalizeProvider, so a manifest listing "SqlServer" matches a
        // host configured as "mssql". An empty provider list always fails.
        if (manifest.SupportedDatabaseProviders.Count == 0 || !manifest.SupportedDatabaseProviders.Any(provider =>
                string.Equals(NormalizeProvider(provider), NormalizeProvider(databaseProvider), StringComparison.OrdinalIgnoreCase)))
        {
            errors.Add($"The module does not support the configured {databaseProvider} WebReports database.");
        }

        // The helper reports a blank, unresolvable, escaping or nonexistent path. The ".dll"
        // suffix is checked separately below.
        ValidateRelativeFile(manifest.EntryAssembly, packageRoot, "entry assembly", errors);
        // A missing EntryAssembly, already reported by ValidateRelativeFile, is not a DLL either.
        if (!(manifest.EntryAssembly ?? string.Empty).EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
        {
            errors.Add("The entry assembly must be a DLL.");
        }

        if (string.IsNullOrWhiteSpace(manifest.EntryType))
        {
            errors.Add("The extension entry type is required.");
        }

        if (manifest.RequiredRoles.Any(string.IsNullOrWhiteSpace))
        {
            errors.Add("Required roles cannot be blank.");
        }

        // Only non-blank roles count here, so a role list made only of blanks fails both this
        // check and the one above.
        if (!manifest.AllowAdministrators
            && !manifest.RequiredRoles.Any(role => !string.IsNullOrWhiteSpace(role)))
        {
            errors.Add("At least one required role is needed when administrator access is disabled.");
        }

        // Duplicate IDs are found case-insensitively and reported once per ID, before the per-item
        // checks run.
        ValidateUniqueNames(manifest.Navigation.Select(item => item.Id), "navigation item", errors);
        foreach (var item in manifest.Navigation)
        {
            if (!SimpleNameRegex().IsMatch(item.Id ?? string.Empty))
            {
                errors.Add("Each navigation item needs a simple, non-empty ID.");
            }

            if (string.IsNullOrWhiteSpace(item.Text))
            {
                errors.Add($"Navigation item '{item.Id}' has no display text.");
            }

            if (item.RequiredRoles.Any(string.IsNullOrWhiteSpace))
            {
                errors.Add($"Navigation item '{item.Id}' contains a blank required role.");
            }

            // The permission must be declared in manifest.Permissions, matched case-insensitively;
            // where it appears in that list does not matter.
            if (!string.IsNullOrWhiteSpace(item.RequiredPermission)
                && !manifest.Permissions.Any(permission =>
                    string.Equals(permission.Id, item.RequiredPermission, StringComparison.OrdinalIgnoreCase)))
            {
                errors.Add($"Navigation item '{item.Id}' references undeclared permission '{item.RequiredPermission}'.");
            }

            // A route must equal the prefix or continue after a slash. For ID "sales",
            // "/Extensions/sales/x" passes, but "/Extensions/salesx" fails because the "/" is
            // required.
            var routePrefix = "/Extensions/" + manifest.Id;
            if (string.IsNullOrWhiteSpace(item.Route)
                || (!item.Route.Equals(routePrefix, StringComparison.OrdinalIgnoreCase)
                    && !item.Route.StartsWith(routePrefix + "/", StringComparison.OrdinalIgnoreCase)))
            {
                errors.Add($"Navigation route '{item.Route}' must remain under {routePrefix}.");
            }
        }

        ValidateUniqueNames(manifest.Permissions.Select(item => item.Id), "permission", errors);
        foreach (var permission in manifest.Permissions)
        {
            // Permission IDs use the setting-key pattern, which requires a leading letter, unlike
            // navigation and connection names.
            if (!SettingKeyRegex().IsMatch(permission.Id ?? string.Empty))
            {
                errors.Add("Each permission needs a simple, non-empty ID.");
            }

            if (string.IsNullOrWhiteSpace(permission.DisplayName))
            {
                errors.Add($"Permission '{permission.Id}' has no display name.");
            }

            if (string.IsNullOrWhiteSpace(permission.Group))
            {
                errors.Add($"Permission '{permission.Id}' has no group.");
            }
        }

        ValidateUniqueNames(manifest.Connections.Select(item => item.Name), "connection requirement", errors);
        foreach (var connection in manifest.Connections)
        {
            if (!SimpleNameRegex().IsMatch(connection.Name ?? string.Empty))
            {
                errors.Add("Each connection requirement needs a simple, non-empty name.");
            }
        }

        if (manifest.SettingsSchemaVersion < 1)
        {
            errors.Add("The settings schema version must be at least 1.");
        }

        ValidateUniqueNames(manifest.Settings.Select(item => item.Key), "setting", errors);
        foreach (var setting in manifest.Settings)
        {
            if (!SettingKeyRegex().IsMatch(setting.Key ?? string.Empty))
            {
                errors.Add("Each setting needs a simple, non-empty key.");
            }

            if (string.IsNullOrWhiteSpace(setting.DisplayName))
            {
                errors.Add($"Setting '{setting.Key}' has no display name.");
            }

            if (!ExtensionSettingTypes.Supported.Contains(setting.Type ?? string.Empty))
            {
                errors.Add($"Setting '{setting.Key}' has unsupported type '{setting.Type}'.");
            }

            // The bounds are compared only when both are present, and equal bounds are allowed.
            if (setting.Minimum.HasValue
                && setting.Maximum.HasValue
                && setting.Minimum.Value > setting.Maximum.Value)
            {
                errors.Add($"Setting '{setting.Key}' has a minimum greater than its maximum.");
            }

            // A choice setting needs either fixed values or a source. A source on a non-choice
            // setting is reported by the next check.
            if (string.Equals(setting.Type, "choice", StringComparison.OrdinalIgnoreCase)
                && setting.AllowedValues.Count == 0
                && string.IsNullOrWhiteSpace(setting.ChoiceSource))
            {
                errors.Add($"Choice setting '{setting.Key}' must declare allowed values or a choice source.");
            }

            if (!string.IsNullOrWhiteSpace(setting.ChoiceSource))
            {
                if (!string.Equals(setting.Type, "choice", StringComparison.OrdinalIgnoreCase)
                    || !ExtensionSettingChoiceSources.Supported.Contains(setting.ChoiceSource))
                {
                    errors.Add($"Setting '{setting.Key}' has unsupported choice source '{setting.ChoiceSource}'.");
                }
            }

            // The target is searched among all settings, so it may be declared later. A
            // self-reference passes the type test when both are time settings and is caught by the
            // last branch.
            if (!string.IsNullOrWhiteSpace(setting.MustBeAfterSetting))
            {
                var target = manifest.Settings.FirstOrDefault(candidate =>
                    string.Equals(candidate.Key, setting.MustBeAfterSetting, StringComparison.OrdinalIgnoreCase));
                if (target is null)
                {
                    errors.Add($"Setting '{setting.Key}' must be after missing setting '{setting.MustBeAfterSetting}'.");
                }
                else if (!string.Equals(setting.Type, "time", StringComparison.OrdinalIgnoreCase)
                         || !string.Equals(target.Type, "time", StringComparison.OrdinalIgnoreCase))
                {
                    errors.Add($"Setting '{setting.Key}' can only use mustBeAfterSetting with another time setting.");
                }
                else if (string.Equals(setting.Key, target.Key, StringComparison.OrdinalIgnoreCase))
                {
                    errors.Add($"Setting '{setting.Key}' cannot be after itself.");
                }
            }

            // An offset needs a value of at least 1, a MustBeAfterSetting, and type "time". For
            // example, 0 fails, and 30 on a time setting without MustBeAfterSetting also fails.
            if (setting.DefaultOffsetMinutes.HasValue
                && (setting.DefaultOffsetMinutes.Value < 1
                    || string.IsNullOrWhiteSpace(setting.MustBeAfterSetting)
                    || !string.Equals(setting.Type, "time", StringComparison.OrdinalIgnoreCase)))
            {
                errors.Add($"Setting '{setting.Key}' can only use a positive defaultOffsetMinutes with a time setting that declares mustBeAfterSetting.");
            }
        }

        ValidateUniqueNames(manifest.Jobs.Select(item => item.Id), "job", errors);
        foreach (var job in manifest.Jobs)
        {
            if (!SimpleNameRegex().IsMatch(job.Id ?? string.Empty))
            {
                errors.Add("Each job needs a simple, non-empty ID.");
            }

            if (job.IntervalMinutes < 1)
            {
                errors.Add($"Job '{job.Id}' must have an interval of at least one minute.");
            }

            if (job.TimeoutMinutes < 1)
            {
                errors.Add($"Job '{job.Id}' must have a timeout of at least one minute.");
            }
        }

        if (manifest.Schema is not null)
        {
            // The expected prefix comes from the module ID. For example, "acme.sales-report"
            // becomes "WRX_ACME_SALES_REPORT_"; the comparison ignores case.
            var expectedPrefix = GetExpectedTablePrefix(manifest.Id);
            if (!string.Equals(manifest.Schema.TablePrefix, expectedPrefix, StringComparison.OrdinalIgnoreCase))
            {
                errors.Add($"The module table prefix must be '{expectedPrefix}'.");
            }

            // The uniqueness key is the normalized provider plus the ID, so one migration ID may
            // appear once per provider. "SqlServer:001" and "mssql:001" both become "MSSQL:001"
            // and collide.
            ValidateUniqueNames(
                manifest.Schema.Migrations.Select(item => NormalizeProvider(item.Provider) + ":" + item.Id),
                "provider migration",
                errors);

            foreach (var migration in manifest.Schema.Migrations)
            {
                if (!MigrationIdRegex().IsMatch(migration.Id ?? string.Empty))
                {
                    errors.Add("Each migration needs an alphanumeric, underscore, dot, or hyphen ID.");
                }

                if (string.IsNullOrWhiteSpace(migration.Provider))
                {
                    errors.Add($"Migration '{migration.Id}' has no database provider.");
                }
                else if (!manifest.SupportedDatabaseProviders.Any(provider =>
                             string.Equals(NormalizeProvider(provider), NormalizeProvider(migration.Provider), StringComparison.OrdinalIgnoreCase)))
                {
                    errors.Add($"Migration '{migration.Id}' targets an undeclared database provider.");
                }

                ValidateRelativeFile(migration.Path, packageRoot, $"migration '{migration.Id}'", errors);
            }
        }

        // Hash checks run last and regardless of earlier errors, because they depend only on
        // packageRoot and manifest.Files.
        ValidatePackageHashes(manifest, packageRoot, errors);

        return errors;
    }

    public static string GetExpectedTablePrefix(string moduleId)
    {
        // The ID is upper-cased first, then each run of characters outside A–Z and 0–9 becomes one
        // underscore. A null ID gives "WRX__".
        return "WRX_" + NonAlphaNumericRegex().Replace((moduleId ?? string.Empty).ToUpperInvariant(), "_") + "_";
    }

    public static string NormalizeProvider(string provider)
    {
        // The value is trimmed and upper-cased, then aliases map to one canonical name. Unknown
        // names pass through upper-cased; for example, " postgres " becomes "POSTGRES".
        var value = (provider ?? string.Empty).Trim().ToUpperInvariant();
        return value switch
        {
            "SQLSERVER" or "MSSQL" => "MSSQL",
            "MYSQL" or "MARIADB" => "MYSQL",
            "ORACLE" => "ORACLE",
            _ => value
        };
    }

    /// <summary>
    /// Compares the files on disk with the Files keys in both directions, then hashes each listed
    /// file that exists.
    /// </summary>
    private static void ValidatePackageHashes(
        WebReportsExtensionManifest manifest,
        string packageRoot,
        ICollection<string> errors)
    {
        // Paths become relative and use forward slashes so they compare with manifest keys. The
        // two manifest files are excluded only at the package root, since the whole relative path
        // must match.
        var actualFiles = Directory.EnumerateFiles(packageRoot, "*", SearchOption.AllDirectories)
            .Select(path => Path.GetRelativePath(packageRoot, path).Replace('\\', '/'))
            .Where(path => !path.Equals("extension.json", StringComparison.OrdinalIgnoreCase)
                           && !path.Equals("extension.signature.json", StringComparison.OrdinalIgnoreCase))
            .ToHashSet(PathComparer);
        // Keys are converted to forward slashes too. Keys that differ only by slash direction, or
        // by case on Windows, collapse into one entry.
        var signedFiles = manifest.Files.Keys.Select(path => (path ?? string.Empty).Replace('\\', '/')).ToHashSet(PathComparer);

        foreach (var missingFromManifest in actualFiles.Except(signedFiles, PathComparer))
        {
            errors.Add($"Package file '{missingFromManifest}' is not covered by the signed manifest.");
        }

        foreach (var missingFromPackage in signedFiles.Except(actualFiles, PathComparer))
        {
            errors.Add($"The signed manifest references missing package file '{missingFromPackage}'.");
        }

        // Every listed entry is checked and hashed here, even if the set comparison above already
        // reported it.
        foreach (var (relativePath, expectedHash) in manifest.Files)
        {
            ValidateRelativeFile(relativePath, packageRoot, "package file", errors);
            string fullPath;
            // A path that cannot be resolved was reported by ValidateRelativeFile and is not hashed.
            try
            {
                fullPath = ResolvePath(packageRoot, relativePath);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                continue;
            }

            if (!File.Exists(fullPath))
            {
                continue;
            }

            using var stream = File.OpenRead(fullPath);
            var actualHash = Convert.ToHexString(SHA256.HashData(stream));
            // Non-hex characters are stripped from the expected hash, so separators such as colons
            // or spaces are tolerated. The rest must be exactly 64 hex digits (32 bytes) and is
            // compared case-insensitively with ToHexString's upper-case output.
            var normalizedExpectedHash = new string((expectedHash ?? string.Empty).Where(Uri.IsHexDigit).ToArray());
            if (normalizedExpectedHash.Length != 64
                || !actualHash.Equals(normalizedExpectedHash, StringComparison.OrdinalIgnoreCase))
            {
                errors.Add($"Package file '{relativePath}' did not match its SHA-256 hash.");
            }
        }
    }

    /// <summary>
    /// Adds at most one message per call, checked in this order: blank, unresolvable, outside the
    /// package, not found.
    /// </summary>
    private static void ValidateRelativeFile(
        string relativePath,
        string packageRoot,
        string description,
        ICollection<string> errors)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            errors.Add($"The {description} path is required.");
            return;
        }

        string fullPath;
        try
        {
            fullPath = ResolvePath(packageRoot, relativePath);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            errors.Add($"The {description} path is invalid: {ex.Message}");
            return;
        }

        // A separator is appended so a sibling directory can't pass as a prefix. For root "/pkg",
        // the path "../pkg2/a.dll" resolves to "/pkg2/a.dll", which starts with "/pkg" but not
        // with "/pkg/".
        var package = Path.GetFullPath(packageRoot).TrimEnd(Path.DirectorySeparatorChar)
                      + Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(package, OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal))
        {
            errors.Add($"The {description} path escapes the package directory.");
            return;
        }

        if (!File.Exists(fullPath))
        {
            errors.Add($"The {description} file was not found: {relativePath}");
        }
    }

    private static string ResolvePath(string packageRoot, string relativePath)
    {
        // Forward slashes become the platform separator before combining. Path.Combine returns a
        // rooted relativePath unchanged, and GetFullPath collapses "..", so both end up in the
        // containment check.
        return Path.GetFullPath(Path.Combine(packageRoot, relativePath.Replace('/', Path.DirectorySeparatorChar)));
    }

    private static void ValidateUniqueNames(
        IEnumerable<string> values,
        string description,
        ICollection<string> errors)
    {
        // Blank values are skipped here because the per-item checks already report them.
        foreach (var group in values.Where(value => !string.IsNullOrWhiteSpace(value))
                     .GroupBy(value => value, StringComparer.OrdinalIgnoreCase)
                     .Where(group => group.Count() > 1))
        {
            errors.Add($"Duplicate {description} ID '{group.Key}'.");
        }
    }

    /// <summary>
    /// Lowercase alphanumeric runs joined by single '.', '_' or '-' characters. "a.b-c" passes,
    /// while "a..b", "-a" and "a-" fail.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9]+(?:[._-][a-z0-9]+)*$", RegexOptions.CultureInvariant)]
    private static partial Regex ModuleIdRegex();

    /// <summary>
    /// Must start with a letter or digit; after that, separators may repeat or trail, so "a..b" and
    /// "a-" pass.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._-]*$", RegexOptions.CultureInvariant)]
    private static partial Regex SimpleNameRegex();

    /// <summary>
    /// Must start with a letter, and each separator must be followed by a letter or digit, so "x.1"
    /// passes while "1x" and "x." fail.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9]*(?:[._-][A-Za-z0-9]+)*$", RegexOptions.CultureInvariant)]
    private static partial Regex SettingKeyRegex();

    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._-]*$", RegexOptions.CultureInvariant)]
    private static partial Regex MigrationIdRegex();

    /// <summary>
    /// Matches runs of characters outside upper-case A–Z and 0–9, and is applied only after
    /// upper-casing.
    /// </summary>
    [GeneratedRegex(@"[^A-Z0-9]+", RegexOptions.CultureInvariant)]
    private static partial Regex NonAlphaNumericRegex();
}
