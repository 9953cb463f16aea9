/*
 * Keeps per-module, per-job scheduling state in the WRX_ExtensionJobState table so that a job is
 * run by only one owner at a time. TryAcquireAsync first makes sure a row exists through
 * EnsureRowAsync, then claims a time-limited lease with a conditional UPDATE. CompleteAsync
 * releases that lease and records the outcome, and GetAllAsync reads every row back as snapshots.
 * Each public method borrows the context's connection, opens it only if it was closed, and closes
 * it again only in that case. Timestamps are written as round-trip "O" strings and parsed back on
 * read.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Web.Extensions.CustomerModules;
using Microsoft.EntityFrameworkCore;

namespace NorvaVel.Reports.Web.Services;

public sealed class ExtensionJobStateStore
{
    private readonly WebReportsDatabaseContext dbContext;
    private readonly string provider;

    public ExtensionJobStateStore(WebReportsDatabaseContext dbContext, IConfiguration configuration)
    {
        this.dbContext = dbContext;
        // The provider is fixed at construction, and a missing DatabaseType falls back to "MSSQL".
        // The normalized value picks both the parameter prefix and the insert dialect used in
        // EnsureRowAsync.
        provider = ExtensionManifestValidator.NormalizeProvider(configuration["DatabaseType"] ?? "MSSQL");
    }

    public async Task<bool> TryAcquireAsync(string moduleId, string jobId, string owner, DateTimeOffset now, TimeSpan interval, TimeSpan leaseDuration, bool runOnStartup, CancellationToken cancellationToken)
    {
        var connection = dbContext.Database.GetDbConnection();
        // Only a connection that this method opened is closed in the finally block, so a
        // connection that was already open stays open for its other users.
        var closeConnection = connection.State != ConnectionState.Open;
        if (closeConnection)
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // This must run before the UPDATE, because the UPDATE only changes an existing row.
            // Without it, a job seen for the first time could never be acquired.
            await EnsureRowAsync(connection, moduleId, jobId, now, runOnStartup, cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            var prefix = ExtensionInfrastructureSql.ParameterPrefix(provider);
            // The lease is granted only when no live lease exists and the job is due. For example,
            // with a 10 min interval and now at 12:00, dueBefore is 11:50: a row last started at
            // 11:55 is skipped, while a row started at 11:50 or with a null start is taken.
            command.CommandText = $"UPDATE WRX_ExtensionJobState SET LeaseOwner = {prefix}owner, LeaseExpiresUtc = {prefix}leaseExpires, LastStartedUtc = {prefix}now WHERE ModuleId = {prefix}moduleId AND JobId = {prefix}jobId AND (LeaseExpiresUtc IS NULL OR LeaseExpiresUtc < {prefix}now) AND (LastStartedUtc IS NULL OR LastStartedUtc <= {prefix}dueBefore)";
            ExtensionSchemaManager.AddParameter(command, "owner", owner);
            ExtensionSchemaManager.AddParameter(command, "leaseExpires", now.Add(leaseDuration).ToString("O", CultureInfo.InvariantCulture));
            ExtensionSchemaManager.AddParameter(command, "now", now.ToString("O", CultureInfo.InvariantCulture));
            ExtensionSchemaManager.AddParameter(command, "moduleId", moduleId);
            ExtensionSchemaManager.AddParameter(command, "jobId", jobId);
            ExtensionSchemaManager.AddParameter(command, "dueBefore", now.Subtract(interval).ToString("O", CultureInfo.InvariantCulture));
            var updated = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            // One updated row means this caller now holds the lease. Zero means another owner
            // holds an unexpired lease or the job is not yet due.
            return updated == 1;
        }
        finally
        {
            if (closeConnection)
                await connection.CloseAsync().ConfigureAwait(false);
        }
    }

    public async Task CompleteAsync(string moduleId, string jobId, string owner, DateTimeOffset completedAtUtc, bool succeeded, string? error, string? message, int? affectedRows, CancellationToken cancellationToken)
    {
        var connection = dbContext.Database.GetDbConnection();
        var closeConnection = connection.State != ConnectionState.Open;
        if (closeConnection)
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var command = connection.CreateCommand();
            var prefix = ExtensionInfrastructureSql.ParameterPrefix(provider);
            // LastSucceededUtc is only set on success, so a failed run keeps the previous success
            // time.
            var success = succeeded ? ", LastSucceededUtc = " + prefix + "completed" : string.Empty;
            // The LeaseOwner filter turns completion into a no-op if the lease has passed to
            // another owner after it expired. Clearing both lease columns lets the next due
            // TryAcquireAsync claim the job.
            command.CommandText = $"UPDATE WRX_ExtensionJobState SET LastCompletedUtc = {prefix}completed{success}, LeaseOwner = NULL, LeaseExpiresUtc = NULL, LastError = {prefix}error, LastMessage = {prefix}message, LastAffectedRows = {prefix}affectedRows WHERE ModuleId = {prefix}moduleId AND JobId = {prefix}jobId AND LeaseOwner = {prefix}owner";
            ExtensionSchemaManager.AddParameter(command, "completed", completedAtUtc.ToString("O", CultureInfo.InvariantCulture));
            // Truncate caps the error at 4000 characters and the message at 1000.
            ExtensionSchemaManager.AddParameter(command, "error", Truncate(error, 4000));
            ExtensionSchemaManager.AddParameter(command, "message", Truncate(message, 1000));
            ExtensionSchemaManager.AddParameter(command, "affectedRows", affectedRows);
            ExtensionSchemaManager.AddParameter(command, "moduleId", moduleId);
            ExtensionSchemaManager.AddParameter(command, "jobId", jobId);
            ExtensionSchemaManager.AddParameter(command, "owner", owner);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            if (closeConnection)
                await connection.CloseAsync().ConfigureAwait(false);
        }
    }

    public async Task<IReadOnlyList<ExtensionJobStateSnapshot>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        var connection = dbContext.Database.GetDbConnection();
        var closeConnection = connection.State != ConnectionState.Open;
        if (closeConnection)
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT ModuleId, JobId, LastStartedUtc, LastCompletedUtc, LastSucceededUtc, LeaseOwner, LeaseExpiresUtc, LastError, LastMessage, LastAffectedRows FROM WRX_ExtensionJobState ORDER BY ModuleId, JobId";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            var results = new List<ExtensionJobStateSnapshot>();
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // ModuleId and JobId fall back to an empty string, other null columns stay null,
                // and date columns go through ReadDateTimeOffset.
                results.Add(new ExtensionJobStateSnapshot(
                    Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture) ?? string.Empty,
                    Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture) ?? string.Empty,
                    ReadDateTimeOffset(reader, 2),
                    ReadDateTimeOffset(reader, 3),
                    ReadDateTimeOffset(reader, 4),
                    reader.IsDBNull(5) ? null : Convert.ToString(reader.GetValue(5), CultureInfo.InvariantCulture),
                    ReadDateTimeOffset(reader, 6),
                    reader.IsDBNull(7) ? null : Convert.ToString(reader.GetValue(7), CultureInfo.InvariantCulture),
                    reader.IsDBNull(8) ? null : Convert.ToString(reader.GetValue(8), CultureInfo.InvariantCulture),
                    reader.IsDBNull(9) ? null : Convert.ToInt32(reader.GetValue(9), CultureInfo.InvariantCulture)));
            }

            return results;
        }
        finally
        {
            if (closeConnection)
                await connection.CloseAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Inserts the row only if the (ModuleId, JobId) pair is missing, using each provider's form:
    /// INSERT IGNORE for MYSQL, MERGE for ORACLE, IF NOT EXISTS otherwise. When runOnStartup is
    /// true, LastStartedUtc stays null, so the due check passes at once. Otherwise it is seeded
    /// with now, so the first run waits one interval. Existing rows are left unchanged, so
    /// runOnStartup only matters the first time a job is seen.
    /// </summary>
    private async Task EnsureRowAsync(DbConnection connection, string moduleId, string jobId, DateTimeOffset now, bool runOnStartup, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        var prefix = ExtensionInfrastructureSql.ParameterPrefix(provider);
        command.CommandText = provider switch
        {
            "MYSQL" => $"INSERT IGNORE INTO WRX_ExtensionJobState (ModuleId, JobId, LastStartedUtc) VALUES ({prefix}moduleId, {prefix}jobId, {prefix}initialStarted)",
            "ORACLE" => $"MERGE INTO WRX_ExtensionJobState target USING (SELECT {prefix}moduleId ModuleId, {prefix}jobId JobId, {prefix}initialStarted LastStartedUtc FROM dual) source ON (target.ModuleId = source.ModuleId AND target.JobId = source.JobId) WHEN NOT MATCHED THEN INSERT (ModuleId, JobId, LastStartedUtc) VALUES (source.ModuleId, source.JobId, source.LastStartedUtc)",
            _ => $"IF NOT EXISTS (SELECT 1 FROM WRX_ExtensionJobState WHERE ModuleId = {prefix}moduleId AND JobId = {prefix}jobId) INSERT INTO WRX_ExtensionJobState (ModuleId, JobId, LastStartedUtc) VALUES ({prefix}moduleId, {prefix}jobId, {prefix}initialStarted)"
        };
        ExtensionSchemaManager.AddParameter(command, "moduleId", moduleId);
        ExtensionSchemaManager.AddParameter(command, "jobId", jobId);
        ExtensionSchemaManager.AddParameter(command, "initialStarted", runOnStartup ? null : now.ToString("O", CultureInfo.InvariantCulture));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Null values and strings within the limit are returned unchanged. For example, a
    /// 4500-character value with a limit of 4000 keeps its first 4000 characters.
    /// </summary>
    private static string? Truncate(string? value, int maximumLength)
        => value is null || value.Length <= maximumLength ? value : value[..maximumLength];

    /// <summary>
    /// A null column and text that does not parse both give null. RoundtripKind keeps the offset
    /// written by the "O" format.
    /// </summary>
    private static DateTimeOffset? ReadDateTimeOffset(DbDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal)
            ? null
            : DateTimeOffset.TryParse(Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value)
                ? value
                : null;
}

public sealed record ExtensionJobStateSnapshot(
    string ModuleId,
    string JobId,
    DateTimeOffset? LastStartedUtc,
    DateTimeOffset? LastCompletedUtc,
    DateTimeOffset? LastSucceededUtc,
    string? LeaseOwner,
    DateTimeOffset? LeaseExpiresUtc,
    string? LastError,
    string? LastMessage,
    int? LastAffectedRows);
