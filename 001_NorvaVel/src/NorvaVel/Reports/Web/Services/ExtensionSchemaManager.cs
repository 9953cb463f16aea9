/*
 * Activates database schemas for configured report extensions. ApplyAsync first checks
 * registration, then opens the context's connection if it is closed and creates the shared history
 * and job-state tables. It then walks each module through a signer-thumbprint check, an
 * entitlement check and ApplyModuleAsync, recording the outcome in the catalog. ApplyModuleAsync
 * runs each pending migration script that matches the provider and records its checksum in
 * WRX_ExtensionSchemaHistory. ExtensionInfrastructureSql supplies the per-provider table DDL and
 * the parameter prefix that the queries build into their SQL text.
 */
using System.Data;
using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Extensibility;
using NorvaVel.Reports.Web.Extensions.CustomerModules;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace NorvaVel.Reports.Web.Services;

public sealed class ExtensionSchemaManager : IExtensionSchemaManager {
    private readonly WebReportsDatabaseContext dbContext;
    private readonly ExtensionCatalog catalog;
    private readonly IConfiguration configuration;
    private readonly ILogger<ExtensionSchemaManager> logger;
    private readonly IRegistrationAuthorizationCache registration;
    private readonly ExtensionEntitlementSnapshotAccessor entitlements;
    /// <summary>
    /// Holds the configured timeout after it is clamped to 1..3600 seconds, and is passed to every
    /// batch and infrastructure statement.
    /// </summary>
    private readonly int commandTimeoutSeconds;

    public ExtensionSchemaManager(WebReportsDatabaseContext dbContext,
        ExtensionCatalog catalog,
        IConfiguration configuration,
        IRegistrationAuthorizationCache registration,
        ExtensionEntitlementSnapshotAccessor entitlements,
        IOptions<ExtensionHostOptions> options,
        ILogger<ExtensionSchemaManager> logger) {
        this.dbContext = dbContext;
        this.catalog = catalog;
        this.configuration = configuration;
        this.registration = registration;
        this.entitlements = entitlements;
        this.logger = logger;
        // For example, a configured 0 becomes 1 and 7200 becomes 3600.
        commandTimeoutSeconds = Math.Clamp(options.Value.DatabaseCommandTimeoutSeconds, 1, 3600);
    }

    public async Task ApplyAsync(CancellationToken cancellationToken = default) {
        // Materialised once because the list is walked by the status loop, the main loop and the
        // failure handler.
        var modules = catalog.ConfiguredDescriptors.ToArray();
        if (modules.Length == 0) {
            return;
        }
        // Without active registration, every module is marked Disabled and the database is never
        // opened.
        if (!registration.IsInitialized || !registration.IsActive) {
            foreach (var module in modules) {
                catalog.SetStatus(module.Id, ExtensionLoadStatus.Disabled,
                    "WebReports registration is not active.");
            }
            return;
        }

        // The provider defaults to MSSQL when DatabaseType is unset. It later selects the DDL, the
        // parameter prefix, the migrations and whether a transaction is used.
        string provider = ExtensionManifestValidator.NormalizeProvider(
            configuration["DatabaseType"] ?? "MSSQL");
        var connection = dbContext.Database.GetDbConnection();
        // Remembers whether this method opened the connection, so the finally block closes only a
        // connection it opened itself.
        bool closeConnection = connection.State != ConnectionState.Open;
        try {
            if (closeConnection) {
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            }
            // The infrastructure tables must exist before any history lookup. A failure here skips
            // the module loop and reaches the outer catch.
            await EnsureInfrastructureAsync(connection, provider, commandTimeoutSeconds,
                cancellationToken).ConfigureAwait(false);

            foreach (var module in modules) {
                // Each module has its own catch, so one failing module is marked Failed and the
                // loop goes on to the next.
                try {
                    var installation = await dbContext.InstalledExtensions
                        .SingleOrDefaultAsync(item => item.ExtensionId == module.Id,
                            cancellationToken).ConfigureAwait(false);
                    // Both thumbprints keep only their hex digits. For example, "ab:cd 12" becomes
                    // "abcd12", and null becomes an empty string.
                    string currentThumbprint = NormalizeThumbprint(module.SignerThumbprint);
                    string enrolledThumbprint = NormalizeThumbprint(
                        installation?.PackageSignerThumbprint);
                    // A recorded signer that differs from the current one, ignoring case, blocks
                    // the module. When no signer is recorded, this check is skipped.
                    if (enrolledThumbprint.Length > 0
                        && !string.Equals(enrolledThumbprint, currentThumbprint, StringComparison.OrdinalIgnoreCase)) {
                        catalog.SetStatus(module.Id, ExtensionLoadStatus.Failed,
                            "The installed package signer does not match the signer recorded when this extension version was installed.");
                        continue;
                    }
                    // When an installation row exists with no recorded signer and the current
                    // thumbprint has exactly 40 hex digits, the signer is recorded and saved at
                    // once. Later runs are then compared against it.
                    if (installation is not null && enrolledThumbprint.Length == 0 && currentThumbprint.Length == 40) {
                        installation.PackageSignerThumbprint = currentThumbprint;
                        installation.UpdatedAtUtc = DateTime.UtcNow;
                        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                    }

                    var manifest = module.Manifest;
                    // When the manifest names no entitlement, the extension's own manifest Id is
                    // used as the entitlement key.
                    var requiredEntitlement = string.IsNullOrWhiteSpace(manifest.Entitlement)
                        ? manifest.Id
                        : manifest.Entitlement;
                    // Version.Parse throws on a malformed manifest version. The per-module catch
                    // turns that into a Failed status.
                    if (!entitlements.IsEntitled(requiredEntitlement,
                            Version.Parse(manifest.Version), DateTimeOffset.UtcNow,
                            out var entitlementFailure)) {
                        catalog.SetStatus(module.Id, ExtensionLoadStatus.Disabled,
                            entitlementFailure);
                        continue;
                    }

                    // A module is marked Active only after all its pending migrations have
                    // succeeded.
                    await ApplyModuleAsync(connection, module, provider, cancellationToken)
                        .ConfigureAwait(false);
                    catalog.SetStatus(module.Id, ExtensionLoadStatus.Active,
                        "The extension is active.");
                } catch (Exception ex) {
                    // The innermost exception's message is the one reported, rather than that of
                    // any wrapping exceptions.
                    string error = "Extension schema activation failed: " + ex.GetBaseException().Message;
                    catalog.SetStatus(module.Id, ExtensionLoadStatus.Failed, error);
                    logger.LogError(ex, "Extension {ExtensionId} schema activation failed.",
                        module.Id);
                }
            }
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
            throw;
        } catch (Exception ex) {
            // Only modules still in the Configured status are marked Failed. Modules already set
            // to Active, Failed or Disabled in the loop keep their status.
            foreach (var module in modules.Where(item => item.Snapshot().Status == ExtensionLoadStatus.Configured)) {
                catalog.SetStatus(module.Id, ExtensionLoadStatus.Failed,
                    "Extension infrastructure activation failed: " + ex.GetBaseException().Message);
            }
            logger.LogError(ex, "The shared WebReports extension database infrastructure could not be activated.");
        } finally {
            // Errors while closing are only logged, so they cannot replace the result or exception
            // of the work above.
            if (closeConnection && connection.State != ConnectionState.Closed) {
                try {
                    await connection.CloseAsync().ConfigureAwait(false);
                } catch (Exception ex) {
                    logger.LogWarning(ex,
                        "The extension activation database connection could not be closed cleanly.");
                }
            }
        }
    }

    /// <summary>
    /// Filters the characters with Uri.IsHexDigit, so the result may be empty. Callers treat an
    /// empty result as "no thumbprint".
    /// </summary>
    private static string NormalizeThumbprint(string? value) =>
        new((value ?? string.Empty).Where(Uri.IsHexDigit).ToArray());

    /// <summary>
    /// Runs one module's migrations in order. A manifest without a schema applies nothing, and the
    /// caller still marks the module Active.
    /// </summary>
    private async Task ApplyModuleAsync(DbConnection connection, ExtensionDescriptor module,
        string provider, CancellationToken cancellationToken) {
        var schema = module.Manifest.Schema;
        if (schema is null) {
            return;
        }
        // Keeps migrations whose normalised provider matches and sorts them by Id using ordinal
        // comparison that ignores case. For example, "10_x" runs before "9_y", so Ids need zero
        // padding to run in numeric order.
        var migrations = schema.Migrations
            .Where(item => string.Equals(ExtensionManifestValidator.NormalizeProvider(item.Provider),
                provider, StringComparison.OrdinalIgnoreCase))
            .OrderBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        foreach (var migration in migrations) {
            // Migration paths are resolved relative to the package root.
            string fullSqlPath = Path.GetFullPath(Path.Combine(module.PackageRoot, migration.Path));
            byte[] content = await File.ReadAllBytesAsync(fullSqlPath, cancellationToken)
                .ConfigureAwait(false);
            // The canonical checksum of the file's raw bytes is computed before the history
            // lookup. It is used both to verify applied migrations and to record new ones.
            string checksum = ExtensionMigrationChecksum.ComputeCanonical(content);
            string? appliedChecksum = await GetAppliedChecksumAsync(connection, provider,
                    module.Id, migration.Id, cancellationToken).ConfigureAwait(false);
            // An existing history row means the migration has already run. It is never
            // re-executed, only verified.
            if (appliedChecksum is not null) {
                // The stored checksum may be the canonical form or a legacy line-ending form of
                // the same content. Anything else means the file changed after it was applied, and
                // the module fails.
                if (!ExtensionMigrationChecksum.IsCanonicalOrLegacyLineEndingChecksum(
                        appliedChecksum, content)) {
                    throw new InvalidOperationException(
                        "Applied migration '" + migration.Id + "' no longer matches the signed package checksum.");
                }
                // A stored checksum that is valid but not canonical is a legacy one, and it is
                // rewritten to the canonical value.
                if (!string.Equals(appliedChecksum, checksum, StringComparison.OrdinalIgnoreCase)) {
                    int updated = await UpdateAppliedChecksumAsync(connection, provider, module.Id,
                        migration.Id, appliedChecksum, checksum, cancellationToken)
                        .ConfigureAwait(false);
                    // The update matches the old checksum in its WHERE clause. Zero rows therefore
                    // means the row changed or vanished in between, and the module fails instead
                    // of overwriting it.
                    if (updated != 1) {
                        throw new InvalidOperationException("Applied migration '" + migration.Id
                            + "' changed while its legacy checksum was being normalized.");
                    }
                    logger.LogInformation(
                        "Normalized the legacy line-ending checksum for extension {ExtensionId} migration {MigrationId}.",
                        module.Id, migration.Id);
                }
                continue;
            }

            string script = new UTF8Encoding(false).GetString(content);
            // Splits the script at lines consisting only of "-- WRX-BATCH", ignoring case and
            // surrounding whitespace, and drops blank pieces. For example, "A\n-- wrx-batch\nB"
            // yields two batches, "A" and "B" with their line breaks.
            var batches = Regex.Split(script, @"(?im)^\s*--\s*WRX-BATCH\s*$")
                .Where(batch => !string.IsNullOrWhiteSpace(batch))
                .ToArray();
            // Every batch is validated against the table prefix before any batch runs. A rejected
            // batch therefore leaves this migration completely unexecuted.
            foreach (var batch in batches) {
                ExtensionSqlSafety.ValidateMigrationBatch(batch, schema.TablePrefix);
            }

            // Only MSSQL wraps the batches and the history insert in a transaction. On other
            // providers, a failure partway through leaves earlier batches applied with no history
            // row.
            DbTransaction? transaction = provider == "MSSQL"
                ? await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false)
                : null;
            try {
                foreach (var batch in batches) {
                    await ExecuteNonQueryAsync(connection, transaction, batch,
                        commandTimeoutSeconds, cancellationToken).ConfigureAwait(false);
                }
                // The history row is written in the same transaction as the batches. On MSSQL the
                // schema change and its record therefore commit or roll back together.
                await InsertHistoryAsync(connection, transaction, provider, module, migration,
                    checksum, cancellationToken).ConfigureAwait(false);
                if (transaction is not null) {
                    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            } catch {
                if (transaction is not null) {
                    // Rolls back with CancellationToken.None, so a cancelled token cannot stop the
                    // rollback before the exception is rethrown.
                    await transaction.RollbackAsync(CancellationToken.None)
                        .ConfigureAwait(false);
                }
                throw;
            } finally {
                if (transaction is not null) {
                    await transaction.DisposeAsync().ConfigureAwait(false);
                }
            }
        }
    }

    /// <summary>
    /// Runs each of the provider's idempotent create-table statements on its own, outside any
    /// transaction.
    /// </summary>
    private static async Task EnsureInfrastructureAsync(DbConnection connection, string provider,
        int commandTimeoutSeconds, CancellationToken cancellationToken) {
        foreach (var statement in ExtensionInfrastructureSql.CreateTables(provider)) {
            await ExecuteNonQueryAsync(connection, null, statement, commandTimeoutSeconds,
                cancellationToken).ConfigureAwait(false);
        }
    }

    private static async Task<string?> GetAppliedChecksumAsync(DbConnection connection,
        string provider, string moduleId, string migrationId, CancellationToken cancellationToken) {
        await using var command = connection.CreateCommand();
        string prefix = ExtensionInfrastructureSql.ParameterPrefix(provider);
        command.CommandText =
            $"SELECT Checksum FROM WRX_ExtensionSchemaHistory WHERE ModuleId = {prefix}moduleId AND MigrationId = {prefix}migrationId";
        AddParameter(command, "moduleId", moduleId);
        AddParameter(command, "migrationId", migrationId);
        object? value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // Both a missing row and a NULL column count as "not applied".
        return value is null or DBNull ? null : Convert.ToString(value);
    }

    private static async Task InsertHistoryAsync(DbConnection connection, DbTransaction? transaction,
        string provider, ExtensionDescriptor module,
        ExtensionSchemaMigration migration, string checksum, CancellationToken cancellationToken) {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        string prefix = ExtensionInfrastructureSql.ParameterPrefix(provider);
        command.CommandText =
            $"INSERT INTO WRX_ExtensionSchemaHistory (ModuleId, MigrationId, AppliedOnUtc, ModuleVersion, Checksum) VALUES ({prefix}moduleId, {prefix}migrationId, {prefix}appliedOnUtc, {prefix}moduleVersion, {prefix}checksum)";
        AddParameter(command, "moduleId", module.Id);
        AddParameter(command, "migrationId", migration.Id);
        // The time is stored as an ISO 8601 round-trip string, because the AppliedOnUtc columns
        // are text rather than date types.
        AddParameter(command, "appliedOnUtc", DateTimeOffset.UtcNow.ToString("O"));
        AddParameter(command, "moduleVersion", module.Manifest.Version);
        AddParameter(command, "checksum", checksum);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the number of affected rows, which ApplyModuleAsync requires to be exactly 1.
    /// </summary>
    private static async Task<int> UpdateAppliedChecksumAsync(DbConnection connection,
        string provider, string moduleId, string migrationId, string appliedChecksum,
        string canonicalChecksum, CancellationToken cancellationToken) {
        await using var command = connection.CreateCommand();
        string prefix = ExtensionInfrastructureSql.ParameterPrefix(provider);
        command.CommandText =
            $"UPDATE WRX_ExtensionSchemaHistory SET Checksum = {prefix}canonicalChecksum WHERE ModuleId = {prefix}moduleId AND MigrationId = {prefix}migrationId AND Checksum = {prefix}appliedChecksum";
        AddParameter(command, "canonicalChecksum", canonicalChecksum);
        AddParameter(command, "moduleId", moduleId);
        AddParameter(command, "migrationId", migrationId);
        AddParameter(command, "appliedChecksum", appliedChecksum);
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    internal static async Task<int> ExecuteNonQueryAsync(DbConnection connection,
        DbTransaction? transaction, string commandText, int commandTimeoutSeconds,
        CancellationToken cancellationToken) {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = commandText;
        // The timeout is clamped again here because this internal method can be called with values
        // that were never clamped.
        command.CommandTimeout = Math.Clamp(commandTimeoutSeconds, 1, 3600);
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    internal static void AddParameter(DbCommand command, string name, object? value) {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value ?? DBNull.Value;
        command.Parameters.Add(parameter);
    }
}

internal static class ExtensionInfrastructureSql {
    /// <summary>
    /// ORACLE, matched regardless of case, gets ":", and every other provider gets "@".
    /// </summary>
    public static string ParameterPrefix(string provider) =>
        string.Equals(provider, "ORACLE", StringComparison.OrdinalIgnoreCase) ? ":" : "@";

    /// <summary>
    /// The switch matches provider strings exactly, and anything other than MYSQL or ORACLE gets
    /// the SQL Server syntax. MYSQL relies on IF NOT EXISTS, SQL Server checks OBJECT_ID, and
    /// Oracle runs the DDL in a PL/SQL block that ignores only error code -955 and re-raises any
    /// other error.
    /// </summary>
    public static IReadOnlyList<string> CreateTables(string provider) => provider switch {
        "MYSQL" => new[] {
            "CREATE TABLE IF NOT EXISTS WRX_ExtensionSchemaHistory (ModuleId varchar(200) NOT NULL, MigrationId varchar(200) NOT NULL, AppliedOnUtc varchar(40) NOT NULL, ModuleVersion varchar(50) NOT NULL, Checksum varchar(64) NOT NULL, PRIMARY KEY (ModuleId, MigrationId))",
            "CREATE TABLE IF NOT EXISTS WRX_ExtensionJobState (ModuleId varchar(200) NOT NULL, JobId varchar(200) NOT NULL, LastStartedUtc varchar(40) NULL, LastCompletedUtc varchar(40) NULL, LastSucceededUtc varchar(40) NULL, LeaseOwner varchar(200) NULL, LeaseExpiresUtc varchar(40) NULL, LastError varchar(4000) NULL, LastMessage varchar(1000) NULL, LastAffectedRows int NULL, PRIMARY KEY (ModuleId, JobId))"
        },
        "ORACLE" => new[] {
            "BEGIN EXECUTE IMMEDIATE 'CREATE TABLE WRX_ExtensionSchemaHistory (ModuleId varchar2(200) NOT NULL, MigrationId varchar2(200) NOT NULL, AppliedOnUtc varchar2(40) NOT NULL, ModuleVersion varchar2(50) NOT NULL, Checksum varchar2(64) NOT NULL, CONSTRAINT PK_WRX_ExtSchemaHistory PRIMARY KEY (ModuleId, MigrationId))'; EXCEPTION WHEN OTHERS THEN IF SQLCODE != -955 THEN RAISE; END IF; END;",
            "BEGIN EXECUTE IMMEDIATE 'CREATE TABLE WRX_ExtensionJobState (ModuleId varchar2(200) NOT NULL, JobId varchar2(200) NOT NULL, LastStartedUtc varchar2(40) NULL, LastCompletedUtc varchar2(40) NULL, LastSucceededUtc varchar2(40) NULL, LeaseOwner varchar2(200) NULL, LeaseExpiresUtc varchar2(40) NULL, LastError varchar2(4000) NULL, LastMessage varchar2(1000) NULL, LastAffectedRows number(10) NULL, CONSTRAINT PK_WRX_ExtJobState PRIMARY KEY (ModuleId, JobId))'; EXCEPTION WHEN OTHERS THEN IF SQLCODE != -955 THEN RAISE; END IF; END;"
        },
        _ => new[] {
            "IF OBJECT_ID(N'WRX_ExtensionSchemaHistory', N'U') IS NULL CREATE TABLE WRX_ExtensionSchemaHistory (ModuleId nvarchar(200) NOT NULL, MigrationId nvarchar(200) NOT NULL, AppliedOnUtc nvarchar(40) NOT NULL, ModuleVersion nvarchar(50) NOT NULL, Checksum varchar(64) NOT NULL, CONSTRAINT PK_WRX_ExtensionSchemaHistory PRIMARY KEY (ModuleId, MigrationId))",
            "IF OBJECT_ID(N'WRX_ExtensionJobState', N'U') IS NULL CREATE TABLE WRX_ExtensionJobState (ModuleId nvarchar(200) NOT NULL, JobId nvarchar(200) NOT NULL, LastStartedUtc nvarchar(40) NULL, LastCompletedUtc nvarchar(40) NULL, LastSucceededUtc nvarchar(40) NULL, LeaseOwner nvarchar(200) NULL, LeaseExpiresUtc nvarchar(40) NULL, LastError nvarchar(4000) NULL, LastMessage nvarchar(1000) NULL, LastAffectedRows int NULL, CONSTRAINT PK_WRX_ExtensionJobState PRIMARY KEY (ModuleId, JobId))"
        }
    };
}
