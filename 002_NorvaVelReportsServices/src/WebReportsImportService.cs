/*
 * Copies external logins, user tokens, API keys, and user-defined field definitions and values
 * from a source reports database into a target one. MapExistingUsersAsync fills maps.UserIds with
 * source-to-target user ids. It has to run first, because the login, token and UDF value importers
 * skip every row whose user is not in that map. ImportUdfsAsync also fills maps.DefinedFieldIds
 * before it reads values. Each importer loads the whole target table once, checks candidates
 * against it in memory by a natural key, adds only new rows and then saves.
 * ExecuteImportTransactionAsync runs such an import action and then commits or rolls back.
 */
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.DefineFields;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Database.Entities;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using System.Collections.Concurrent;
using System.Data.Common;

namespace NorvaVel.Reports.Services;

public partial class WebReportsImportService : IWebReportsImportService
{
    async Task ImportUserLoginsAsync(
        WebReportsDatabaseContext sourceContext,
        WebReportsDatabaseContext targetContext,
        ImportMaps maps)
    {
        // The target table is loaded once, so every duplicate check in the loop runs in memory
        // against this snapshot.
        var existing = await targetContext.UserLogins
                                          .ToListAsync()
                                          .ConfigureAwait(false);

        foreach (var source in await sourceContext.UserLogins
                                                  .ToListAsync()
                                                  .ConfigureAwait(false))
        {
            // Logins of source users that MapExistingUsersAsync could not match are dropped
            // without a log entry.
            if (!maps.UserIds.TryGetValue(source.UserId, out var targetUserId))
                continue;

            // The match ignores the user, so a provider and key pair already linked to any target
            // user blocks the copy.
            var alreadyExists = existing.FirstOrDefault(
                l => l.LoginProvider == source.LoginProvider
                  && l.ProviderKey == source.ProviderKey);

            if (alreadyExists is not null)
                continue;

            targetContext.UserLogins.Add(
                new IdentityUserLogin<string>
                {
                    LoginProvider = source.LoginProvider,
                    ProviderKey = source.ProviderKey,
                    ProviderDisplayName = source.ProviderDisplayName,
                    UserId = targetUserId
                });
        }

        // A single save writes every login added in the loop.
        await targetContext.SaveChangesAsync().ConfigureAwait(false);
    }

    async Task ImportUserTokensAsync(
        WebReportsDatabaseContext sourceContext,
        WebReportsDatabaseContext targetContext,
        ImportMaps maps)
    {
        var existing = await targetContext.UserTokens
                                          .ToListAsync()
                                          .ConfigureAwait(false);

        foreach (var source in await sourceContext.UserTokens
                                                  .ToListAsync()
                                                  .ConfigureAwait(false))
        {
            // As with logins, tokens of unmapped users are skipped silently.
            if (!maps.UserIds.TryGetValue(source.UserId, out var targetUserId))
                continue;

            // A token counts as present when the mapped target user already has one with the same
            // provider and name; its value is then left as it is in the target.
            var alreadyExists = existing.FirstOrDefault(
                t => t.UserId == targetUserId
                  && t.LoginProvider == source.LoginProvider
                  && t.Name == source.Name);

            if (alreadyExists is not null)
                continue;

            targetContext.UserTokens.Add(
                new IdentityUserToken<string>
                {
                    UserId = targetUserId,
                    LoginProvider = source.LoginProvider,
                    Name = source.Name,
                    Value = source.Value
                });
        }

        await targetContext.SaveChangesAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Inserts no users and only records matches in maps.UserIds. A source user that matches no
    /// target user stays out of the map, and later importers skip that user's rows. An existing
    /// entry for the same source id is overwritten.
    /// </summary>
    async Task MapExistingUsersAsync(
        WebReportsDatabaseContext sourceContext,
        WebReportsDatabaseContext targetContext,
        ImportMaps maps)
    {
        var targetUsers = await targetContext.Users
                                              .ToListAsync()
                                              .ConfigureAwait(false);
        var sourceUsers = await sourceContext.Users
                                              .ToListAsync()
                                              .ConfigureAwait(false);

        foreach (var sourceUser in sourceUsers)
        {
            // Matching tries the same Id, then the normalized user name ignoring case, then the
            // normalized email. For example, source user "a1" named "ANN" with no target Id "a1"
            // maps to target user "b7" whose name is "ann".
            var targetUser =
                targetUsers.FirstOrDefault(u => u.Id == sourceUser.Id)
                ?? targetUsers.FirstOrDefault(
                    u => string.Equals(
                        u.NormalizedUserName,
                        sourceUser.NormalizedUserName,
                        StringComparison.OrdinalIgnoreCase))
                ?? targetUsers.FirstOrDefault(
                    u => !string.IsNullOrWhiteSpace(sourceUser.NormalizedEmail)
                         && string.Equals(
                             u.NormalizedEmail,
                             sourceUser.NormalizedEmail,
                             StringComparison.OrdinalIgnoreCase));

            if (targetUser is not null)
                maps.UserIds[sourceUser.Id] = targetUser.Id;
        }
    }

    /// <summary>
    /// Source keys are matched to target keys by name, ignoring case. The user id columns are
    /// passed through MapOptionalUserId, and the key value, hosts, mask and type are copied
    /// unchanged.
    /// </summary>
    async Task ImportApiKeysAsync(
        WebReportsDatabaseContext sourceContext,
        WebReportsDatabaseContext targetContext,
        ImportMaps maps,
        Guid jobId)
    {
        var targetKeys = await targetContext.APIKeys
                                            .ToListAsync()
                                            .ConfigureAwait(false);

        // Source rows come from a raw SQL read rather than the context set, and MapSourceApiKey
        // maps their columns by name.
        var sourceKeys = await ReadSourceApiKeysAsync(sourceContext).ConfigureAwait(false);
        var imported = 0;

        foreach (var sourceKey in sourceKeys)
        {
            var alreadyExists = targetKeys.Any(
                k => string.Equals(k.Name, sourceKey.Name, StringComparison.OrdinalIgnoreCase));

            if (alreadyExists)
            {
                AddDetail(jobId, $"API Keys | Skipped existing API key '{sourceKey.Name}'.");
                continue;
            }

            var importedKey = new APIKeys
            {
                Name = sourceKey.Name,
                UserID = MapOptionalUserId(maps, sourceKey.UserID),
                Description = sourceKey.Description,
                Key = sourceKey.Key,
                CreatedBy = MapOptionalUserId(maps, sourceKey.CreatedBy),
                CreatedOn = sourceKey.CreatedOn,
                AllowedHosts = sourceKey.AllowedHosts,
                PermissionMask = sourceKey.PermissionMask,
                KeyType = sourceKey.KeyType,
                UpdatedBy = MapOptionalUserId(maps, sourceKey.UpdatedBy),
                UpdatedOn = sourceKey.UpdatedOn
            };

            targetContext.APIKeys.Add(importedKey);
            // Adding the new key to the in-memory list means a later source key with the same
            // name, ignoring case, is skipped, so only the first of such duplicates is inserted.
            targetKeys.Add(importedKey);
            imported++;
            // "N/A" is logged when the mapped UserID is null.
            AddDetail(jobId, $"API Keys | Inserted API key '{sourceKey.Name}' for user '{importedKey.UserID ?? "N/A"}'.");
        }

        // The inserted count is logged only after the single save succeeds.
        await targetContext.SaveChangesAsync().ConfigureAwait(false);
        AddDetail(jobId, $"API keys inserted: {imported}");
    }

    /// <summary>
    /// Commits only after importAction finishes. Any exception from the action or from the commit
    /// triggers a rollback. The transaction is neither created nor disposed here, so the caller
    /// owns it.
    /// </summary>
    internal static async Task ExecuteImportTransactionAsync(
        IDbContextTransaction transaction,
        Func<Task> importAction)
    {
        try
        {
            await importAction().ConfigureAwait(false);
            await transaction.CommitAsync().ConfigureAwait(false);
        }
        catch (Exception importException)
        {
            try
            {
                await transaction.RollbackAsync().ConfigureAwait(false);
            }
            catch (Exception rollbackException)
            {
                // Both exceptions are kept, so the rollback failure does not hide the import
                // failure that caused it.
                throw new AggregateException(
                    "The import failed and its transaction could not be rolled back.",
                    importException,
                    rollbackException);
            }

            // A bare rethrow keeps the original exception and its stack trace once the rollback
            // succeeds.
            throw;
        }
    }

    static async Task<List<APIKeys>> ReadSourceApiKeysAsync(WebReportsDatabaseContext sourceContext)
    {
        var connection = sourceContext.Database.GetDbConnection();
        // The connection is closed afterwards only if it was opened here, so a connection the
        // context already holds open stays open.
        var shouldCloseConnection = connection.State != System.Data.ConnectionState.Open;

        if (shouldCloseConnection)
            await connection.OpenAsync().ConfigureAwait(false);

        try
        {
            await using var command = connection.CreateCommand();
            // SELECT * returns whatever columns the table has, and MapSourceApiKey looks each one
            // up by name rather than by position.
            command.CommandText = "SELECT * FROM " + GetApiKeysTableIdentifier(sourceContext.Database.ProviderName);
            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            var sourceKeys = new List<APIKeys>();

            while (await reader.ReadAsync().ConfigureAwait(false))
                sourceKeys.Add(MapSourceApiKey(reader));

            return sourceKeys;
        }
        finally
        {
            if (shouldCloseConnection)
                await connection.CloseAsync().ConfigureAwait(false);
        }
    }

    internal static APIKeys MapSourceApiKey(DbDataReader reader)
    {
        // Builds a case-insensitive map from column name to ordinal. Two result columns whose
        // names differ only by case would make ToDictionary throw.
        var ordinals = Enumerable.Range(0, reader.FieldCount)
                                 .ToDictionary(reader.GetName, ordinal => ordinal, StringComparer.OrdinalIgnoreCase);

        // A missing column and a database null both come back as null, so the reader copes with
        // tables that lack optional columns.
        object? ReadValue(string name)
            => ordinals.TryGetValue(name, out var ordinal) && !reader.IsDBNull(ordinal)
                ? reader.GetValue(ordinal)
                : null;
        string? ReadString(string name) => ReadValue(name) is { } value ? Convert.ToString(value) : null;
        // Convert.ToInt32 accepts whatever numeric type the provider returns; for example, a long
        // 5 becomes 5, while a value outside the int range throws OverflowException.
        int? ReadNullableInt(string name) => ReadValue(name) is { } value ? Convert.ToInt32(value) : null;
        DateTime? ReadNullableDateTime(string name) => ReadValue(name) is { } value ? Convert.ToDateTime(value) : null;

        // The non-nullable Id falls back to 0, and CreatedOn falls back to DateTime.MinValue, when
        // the column is absent or null.
        return new APIKeys
        {
            Id = ReadNullableInt("Id") ?? 0,
            Name = ReadString("Name"),
            UserID = ReadString("UserID"),
            Description = ReadString("Description"),
            Key = ReadString("Key"),
            CreatedBy = ReadString("CreatedBy"),
            CreatedOn = ReadNullableDateTime("CreatedOn") ?? DateTime.MinValue,
            AllowedHosts = ReadString("AllowedHosts"),
            PermissionMask = ReadNullableInt("PermissionMask"),
            KeyType = ReadNullableInt("KeyType"),
            UpdatedBy = ReadString("UpdatedBy"),
            UpdatedOn = ReadNullableDateTime("UpdatedOn")
        };
    }

    /// <summary>
    /// Checks for Oracle, MySql and SqlServer in that order by substring, ignoring case. For
    /// example, "Microsoft.EntityFrameworkCore.SqlServer" gives "[APIKeys]", and null or an unknown
    /// provider gives the bare name.
    /// </summary>
    internal static string GetApiKeysTableIdentifier(string? providerName)
    {
        return providerName?.Contains("Oracle", StringComparison.OrdinalIgnoreCase) == true
            ? "\"APIKeys\""
            : providerName?.Contains("MySql", StringComparison.OrdinalIgnoreCase) == true
                ? "`APIKeys`"
                : providerName?.Contains("SqlServer", StringComparison.OrdinalIgnoreCase) == true
                    ? "[APIKeys]"
                    : "APIKeys";
    }

    /// <summary>
    /// Works in two phases. First every source definition is matched or inserted and recorded in
    /// maps.DefinedFieldIds. Then values are copied only for pairs whose field and user are both
    /// mapped, and ConvertUdfValue rewrites each value.
    /// </summary>
    async Task ImportUdfsAsync(
        WebReportsDatabaseContext sourceContext,
        WebReportsDatabaseContext targetContext,
        ImportMaps maps,
        ImportRegistrationState importState,
        IAtRestEncryptionService atRestEncryptionService,
        Guid jobId)
    {
        var targetFields = await targetContext.DefinedFields
                                              .ToListAsync()
                                              .ConfigureAwait(false);
        var sourceFields = await sourceContext.DefinedFields
                                              .ToListAsync()
                                              .ConfigureAwait(false);
        var fieldsInserted = 0;

        foreach (var sourceField in sourceFields)
        {
            // Definitions are matched by QueryIdentifier when the source has a non-blank one, then
            // by name ignoring case, then by equal Id only when the source has neither identifier
            // nor name.
            var targetField =
                (string.IsNullOrWhiteSpace(sourceField.QueryIdentifier)
                    ? null
                    : targetFields.FirstOrDefault(
                        f => string.Equals(
                            f.QueryIdentifier,
                            sourceField.QueryIdentifier,
                            StringComparison.OrdinalIgnoreCase)))
                ?? targetFields.FirstOrDefault(
                    f => string.Equals(f.Name, sourceField.Name, StringComparison.OrdinalIgnoreCase))
                ?? (string.IsNullOrWhiteSpace(sourceField.QueryIdentifier)
                    && string.IsNullOrWhiteSpace(sourceField.Name)
                        ? targetFields.FirstOrDefault(f => f.Id == sourceField.Id)
                        : null);

            if (targetField is null)
            {
                targetField = new DefinedField
                {
                    Name = sourceField.Name,
                    QueryIdentifier = sourceField.QueryIdentifier,
                    Description = sourceField.Description
                };
                targetContext.DefinedFields.Add(targetField);
                // Adding to the in-memory list lets a later source definition with the same
                // identifier or name match this new row instead of inserting another.
                targetFields.Add(targetField);
                fieldsInserted++;
                // Each new definition is saved at once, so it has its stored Id before that Id
                // goes into the map.
                await targetContext.SaveChangesAsync().ConfigureAwait(false);
                AddDetail(jobId, $"UDFs | Inserted definition '{sourceField.Name}' ({sourceField.QueryIdentifier}).");
            }
            else
            {
                AddDetail(jobId, $"UDFs | Skipped existing definition '{sourceField.Name}' ({sourceField.QueryIdentifier}) mapped to target id {targetField.Id}.");
            }

            // Every source definition ends up mapped, either to an existing target definition or
            // to the one just inserted.
            maps.DefinedFieldIds[sourceField.Id] = targetField.Id;
        }

        // GetValue<bool> yields false when the "EncryptUDFs" setting is missing.
        var encryptTargetUdfs = configuration.GetValue<bool>("EncryptUDFs");
        var targetUdfs = await targetContext.UserDefinedFields
                                            .ToListAsync()
                                            .ConfigureAwait(false);
        var sourceUdfs = await sourceContext.UserDefinedFields
                                            .ToListAsync()
                                            .ConfigureAwait(false);
        var valuesInserted = 0;

        foreach (var sourceUdf in sourceUdfs)
        {
            // A value needs both its field and its user mapped; otherwise it is logged and
            // skipped.
            if (!maps.DefinedFieldIds.TryGetValue(sourceUdf.DefinedFieldId, out var targetDefinedFieldId)
                || !maps.UserIds.TryGetValue(sourceUdf.UserId, out var targetUserId))
            {
                AddDetail(jobId, $"UDFs | Skipped value for source user '{sourceUdf.UserId}' and field {sourceUdf.DefinedFieldId}; user or field was not mapped.");
                continue;
            }

            // At most one value is kept per target field and user. Newly added values join the
            // list, so a repeated source pair is inserted only once.
            var alreadyExists = targetUdfs.Any(
                u => u.DefinedFieldId == targetDefinedFieldId
                  && u.UserId == targetUserId);

            if (alreadyExists)
            {
                AddDetail(jobId, $"UDFs | Skipped existing value for target user '{targetUserId}' and field {targetDefinedFieldId}.");
                continue;
            }

            var converted = new UserDefinedField
            {
                DefinedFieldId = targetDefinedFieldId,
                UserId = targetUserId,
                Value = ConvertUdfValue(sourceUdf.Value,
                                        sourceUdf.UserId,
                                        sourceUdf.DefinedFieldId,
                                        targetUserId,
                                        targetDefinedFieldId,
                                        importState,
                                        encryptTargetUdfs,
                                        atRestEncryptionService)
            };

            targetContext.UserDefinedFields.Add(converted);
            targetUdfs.Add(converted);
            valuesInserted++;
            AddDetail(jobId, $"UDFs | Inserted value for target user '{targetUserId}' and field {targetDefinedFieldId}.");
        }

        // One save writes all the new values; the earlier saves in this method only covered
        // definitions.
        await targetContext.SaveChangesAsync().ConfigureAwait(false);
        AddDetail(jobId, $"UDF definitions inserted: {fieldsInserted}; UDF values inserted: {valuesInserted}");
    }
}
