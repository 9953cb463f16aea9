/*
 * Holds the helpers the import service uses to copy data from a source database into the target.
 * They map source ids to target ids, move protected values from the source registration's keys to
 * the target's keys, and report job progress. Rows read through CompatibleDataReader are
 * translated with the id maps in ImportMaps, which ResolveTargetRoleId and the TryMap/Map helpers
 * fill and read. Secrets are decrypted with the keys in ImportRegistrationState and encrypted
 * again with its target keys, and at-rest results are checked by decrypting them back. The status
 * helpers change entries in the shared jobs lookup by job id, and CloneStatus returns copies of
 * them.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Database.Entities;
using MySql.Data.MySqlClient;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Oracle.ManagedDataAccess.Client;
using System.Text;
using System.Security.Cryptography;
using System.IO.Compression;

namespace NorvaVel.Reports.Services;

public partial class WebReportsImportService : IWebReportsImportService
{
    /// <summary>
    /// Reads columns by name so that one reader can serve source schemas whose column sets or
    /// casing differ. A column that is missing and a column that holds DBNull both come back as
    /// null.
    /// </summary>
    private sealed class CompatibleDataReader(DbDataReader reader)
    {
        /// <summary>
        /// Builds the column-name-to-ordinal map once, with case-insensitive keys. If two columns
        /// differ only in case, ToDictionary throws ArgumentException while the reader is being
        /// wrapped.
        /// </summary>
        private readonly Dictionary<string, int> ordinals = Enumerable.Range(0, reader.FieldCount)
            .ToDictionary(reader.GetName, ordinal => ordinal, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns null when the name is absent or the value is DBNull. Otherwise it returns the
        /// provider's raw value, which the typed readers below convert.
        /// </summary>
        private object? ReadValue(string name)
            => ordinals.TryGetValue(name, out var ordinal) && !reader.IsDBNull(ordinal)
                ? reader.GetValue(ordinal)
                : null;

        public string? ReadString(string name) => ReadValue(name) is { } value ? Convert.ToString(value) : null;
        /// <summary>
        /// The Convert calls accept any convertible provider type, such as decimal or long for an
        /// int column. A value that cannot be converted, such as a non-numeric string, throws
        /// rather than returning null.
        /// </summary>
        public int? ReadNullableInt(string name) => ReadValue(name) is { } value ? Convert.ToInt32(value) : null;
        public long? ReadNullableLong(string name) => ReadValue(name) is { } value ? Convert.ToInt64(value) : null;
        public double? ReadNullableDouble(string name) => ReadValue(name) is { } value ? Convert.ToDouble(value) : null;
        public DateTime? ReadNullableDateTime(string name) => ReadValue(name) is { } value ? Convert.ToDateTime(value) : null;
    }

    /// <summary>
    /// Maps each source id to the target id it was imported as. Later steps use these maps to
    /// rewrite foreign keys, so a source row must be recorded here before any dependent row is
    /// mapped.
    /// </summary>
    private sealed class ImportMaps
    {
        public Dictionary<string, string> RoleIds { get; } = [];
        public Dictionary<string, string> UserIds { get; } = [];
        public Dictionary<int, int> ConnectionProfileIds { get; } = [];
        public Dictionary<string, string> ReportIds { get; } = [];
        public Dictionary<int, int> AssignmentIds { get; } = [];
        public Dictionary<int, int> DefinedFieldIds { get; } = [];
    }

    /// <summary>
    /// Compares (profile, report, role) keys with case-insensitive report and role ids. A set or
    /// dictionary using this comparer treats keys that differ only in case as duplicates.
    /// </summary>
    private sealed class ConnectionProfileRoleKeyComparer : IEqualityComparer<(int ConnectionProfileId, string ReportId, string RoleId)>
    {
        public static ConnectionProfileRoleKeyComparer Instance { get; } = new();

        public bool Equals((int ConnectionProfileId, string ReportId, string RoleId) left, (int ConnectionProfileId, string ReportId, string RoleId) right)
            => left.Item1 == right.Item1 &&
               string.Equals(left.Item2, right.Item2, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(left.Item3, right.Item3, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Hashes the strings with the same OrdinalIgnoreCase comparer that Equals uses. Keys that
        /// Equals treats as equal therefore always hash alike, for example ("R1", "admin") and
        /// ("r1", "ADMIN") under the same profile.
        /// </summary>
        public int GetHashCode((int ConnectionProfileId, string ReportId, string RoleId) value)
        {
            var hash = new HashCode();
            hash.Add(value.ConnectionProfileId);
            hash.Add(value.ReportId, StringComparer.OrdinalIgnoreCase);
            hash.Add(value.RoleId, StringComparer.OrdinalIgnoreCase);
            return hash.ToHashCode();
        }
    }

    private sealed class RegistrationData
    {
        public string? CompanyId { get; set; }
        public string? LicenseKey { get; set; }
        public string? UniqueId { get; set; }
    }

    /// <summary>
    /// Carries the source and target registration values needed to decrypt what was read and
    /// encrypt what is written. The UDF registration keys and version-2 report passwords are
    /// declared non-null, and each must be set before a conversion helper reads it.
    /// </summary>
    private sealed class ImportRegistrationState
    {
        public string? SourceCompanyId { get; set; }
        public string? SourceUniqueId { get; set; }
        public string? TargetCompanyId { get; set; }
        public string? TargetUniqueId { get; set; }
        public string SourceUdfRegistrationKey { get; set; } = null!;
        public string TargetUdfRegistrationKey { get; set; } = null!;
        public string? SourceRegistrationKey { get; set; }
        public string? TargetRegistrationKey { get; set; }
        public string SourceCompletedReportsPassword { get; set; } = null!;
        public string? SourceLegacyCompletedReportsPassword { get; set; }
        public string TargetCompletedReportsPassword { get; set; } = null!;
        public string? TargetLegacyCompletedReportsPassword { get; set; }
    }

    private sealed partial class TenantRegistrationData
    {
        public string? CompanyId { get; set; }
    }

    /// <summary>
    /// Finds the target role for a source role id and caches hits in maps.RoleIds. It matches by
    /// identical Id first, then by NormalizedName, then by Name, the last two ignoring case. A miss
    /// is not cached, so later calls search again.
    /// </summary>
    private static string? ResolveTargetRoleId(
        string? sourceRoleId,
        IReadOnlyCollection<IdentityRole> sourceRoles,
        IReadOnlyCollection<IdentityRole> targetRoles,
        ImportMaps maps)
    {
        if (string.IsNullOrWhiteSpace(sourceRoleId))
        {
            return null;
        }

        if (maps.RoleIds.TryGetValue(sourceRoleId, out var mappedRoleId))
        {
            return mappedRoleId;
        }

        // Source ids missing from sourceRoles yield null rather than throwing, so the caller
        // decides whether to skip the reference.
        var sourceRole = sourceRoles.FirstOrDefault(r => r.Id == sourceRoleId);
        if (sourceRole is null)
        {
            return null;
        }

        // Each name fallback is guarded so that a blank source name never matches a target role
        // whose name is also blank.
        var targetRole = targetRoles.FirstOrDefault(r => r.Id == sourceRole.Id) ??
                         targetRoles.FirstOrDefault(r => !string.IsNullOrWhiteSpace(sourceRole.NormalizedName) &&
                                                         string.Equals(r.NormalizedName, sourceRole.NormalizedName, StringComparison.OrdinalIgnoreCase)) ??
                         targetRoles.FirstOrDefault(r => !string.IsNullOrWhiteSpace(sourceRole.Name) &&
                                                         string.Equals(r.Name, sourceRole.Name, StringComparison.OrdinalIgnoreCase));

        if (targetRole is null)
        {
            return null;
        }

        maps.RoleIds[sourceRoleId] = targetRole.Id;
        return targetRole.Id;
    }

    /// <summary>
    /// Moves one user-defined field value from source to target keys. The passphrase joins user id,
    /// registration key and field id: user "u1", key k and field 7 give "u1" + k + "7", with
    /// context "7|u1". The target passphrase is built the same way from the target ids.
    /// </summary>
    private static string? ConvertUdfValue(
        string? sourceValue,
        string sourceUserId,
        int sourceDefinedFieldId,
        string targetUserId,
        int targetDefinedFieldId,
        ImportRegistrationState importState,
        bool encryptTargetUdfs,
        IAtRestEncryptionService atRestEncryptionService)
    {
        if (sourceValue is null)
        {
            return null;
        }

        var sourcePassphrase = $"{sourceUserId}{importState.SourceUdfRegistrationKey}{sourceDefinedFieldId}";
        var targetPassphrase = $"{targetUserId}{importState.TargetUdfRegistrationKey}{targetDefinedFieldId}";
        var sourceContext = $"{sourceDefinedFieldId}|{sourceUserId}";
        var targetContext = $"{targetDefinedFieldId}|{targetUserId}";
        var decryptResult = atRestEncryptionService.Decrypt(
            sourceValue,
            sourcePassphrase,
            EncryptionPurpose.UserDefinedField,
            sourceContext);
        // A version-2 value that fails to decrypt stops the import. Other values that fail are
        // taken to be unencrypted and are passed through as they are.
        if (!decryptResult.Succeeded && atRestEncryptionService.IsVersion2(sourceValue))
        {
            throw new InvalidOperationException($"WR2 UDF value for source field {sourceDefinedFieldId} and user '{sourceUserId}' failed authentication.");
        }

        var plaintextValue = decryptResult.Succeeded ? decryptResult.Plaintext! : sourceValue;

        // When target encryption is off, the decrypted plaintext is stored as it is.
        if (!encryptTargetUdfs)
        {
            return plaintextValue;
        }

        return EncryptAtRestVerified(
            plaintextValue,
            targetPassphrase,
            EncryptionPurpose.UserDefinedField,
            targetContext,
            atRestEncryptionService);
    }

    /// <summary>
    /// Decrypts with the at-rest service and throws when authentication fails. The description is
    /// used only in the exception message.
    /// </summary>
    private static string DecryptAtRestOrThrow(
        string value,
        string passphrase,
        EncryptionPurpose purpose,
        string context,
        IAtRestEncryptionService atRestEncryptionService,
        string description)
    {
        var result = atRestEncryptionService.Decrypt(value, passphrase, purpose, context);
        return result.Succeeded
            ? result.Plaintext!
            : throw new InvalidOperationException($"The source {description} could not be decrypted or authenticated.");
    }

    /// <summary>
    /// Encrypts, then decrypts the result with the same passphrase, purpose and context and
    /// compares it ordinally with the input. A ciphertext is returned only when it round-trips
    /// exactly, and a mismatch throws.
    /// </summary>
    private static string EncryptAtRestVerified(
        string plaintext,
        string passphrase,
        EncryptionPurpose purpose,
        string context,
        IAtRestEncryptionService atRestEncryptionService)
    {
        var encrypted = atRestEncryptionService.Encrypt(plaintext, passphrase, purpose, context);
        var verification = atRestEncryptionService.Decrypt(encrypted, passphrase, purpose, context);
        if (!verification.Succeeded || !string.Equals(verification.Plaintext, plaintext, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Imported at-rest ciphertext failed round-trip verification.");
        }

        return encrypted;
    }

    /// <summary>
    /// Matches only the Beltalor_APIKey name in the APISettings section, ignoring case. This picks
    /// out the one configuration value that ConvertConfigurationSecret handles.
    /// </summary>
    private static bool IsBeltalorApiKey(string section, string name)
        => string.Equals(section, "APISettings", StringComparison.OrdinalIgnoreCase) &&
           string.Equals(name, "Beltalor_APIKey", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Re-keys that API key secret. Blank input is returned unchanged. The source can be a
    /// version-2 value, a value with the "wrenc:" prefix, or plaintext, and each is decrypted with
    /// the source UDF registration key.
    /// </summary>
    private static string? ConvertConfigurationSecret(
        string sourceValue,
        ImportRegistrationState importState,
        IAtRestEncryptionService atRestEncryptionService)
    {
        if (string.IsNullOrWhiteSpace(sourceValue))
        {
            return sourceValue;
        }

        string plainValue;
        if (atRestEncryptionService.IsVersion2(sourceValue))
        {
            plainValue = DecryptAtRestOrThrow(
                sourceValue,
                importState.SourceUdfRegistrationKey,
                EncryptionPurpose.ConfigurationSecret,
                "APISettings|Beltalor_APIKey",
                atRestEncryptionService,
                "Beltalor API key");
        }
        else if (sourceValue.StartsWith("wrenc:", StringComparison.Ordinal))
        {
            // DecryptRegistration is given the text after the prefix. The "Incorrect Key" result
            // is treated as a failed decryption.
            plainValue = DecryptRegistration(
                sourceValue["wrenc:".Length..],
                importState.SourceUdfRegistrationKey);
            if (plainValue == "Incorrect Key")
            {
                throw new InvalidOperationException("The source Beltalor API key could not be decrypted.");
            }
        }
        else
        {
            plainValue = sourceValue;
        }

        // The result is always encrypted with the target UDF registration key and checked by a
        // round trip.
        var encryptedValue = EncryptAtRestVerified(
            plainValue,
            importState.TargetUdfRegistrationKey,
            EncryptionPurpose.ConfigurationSecret,
            "APISettings|Beltalor_APIKey",
            atRestEncryptionService);
        // Only a value that is not version 2 gets the "wrenc:" prefix, so a later import can
        // recognise it with the branch above.
        return atRestEncryptionService.IsVersion2(encryptedValue)
            ? encryptedValue
            : "wrenc:" + encryptedValue;
    }

    /// <summary>
    /// Re-keys a stored completed-report blob from the source report passwords to the target
    /// passwords. Both sides use storageId as the id, and a blob named "parameters" uses the
    /// ReportParameters purpose. Null or empty input is returned unchanged.
    /// </summary>
    private byte[]? ReEncryptStoredBytes(byte[] storedBytes, string storageId, ImportRegistrationState importState, string blobName)
    {
        if (storedBytes is null || storedBytes.Length == 0)
        {
            return storedBytes;
        }

        var isParameterBlob = string.Equals(blobName, "parameters", StringComparison.OrdinalIgnoreCase);
        var purpose = isParameterBlob
            ? EncryptionPurpose.ReportParameters
            : EncryptionPurpose.ReportData;
        // Encryption:WriteVersion2 defaults to true, which chooses the authenticated format for
        // the output. When it is false, the legacy CBC format and the target legacy password are
        // used.
        var writeVersion2 = configuration.GetValue("Encryption:WriteVersion2", true);
        // A gzip blob whose inner payload re-encrypts is compressed again after re-encryption. If
        // decompression or decryption fails, the code falls through and tries the raw bytes as the
        // encrypted payload instead.
        if (IsGZip(storedBytes) && TryDecompress(storedBytes, out var compressedPayload) &&
            TryReEncryptPayload(compressedPayload, storageId, storageId, importState.SourceCompletedReportsPassword,
                importState.SourceLegacyCompletedReportsPassword, importState.TargetCompletedReportsPassword,
                importState.TargetLegacyCompletedReportsPassword, purpose, writeVersion2, out var reEncryptedCompressedPayload))
        {
            return CompressBytes(reEncryptedCompressedPayload);
        }

        if (TryReEncryptPayload(storedBytes, storageId, storageId, importState.SourceCompletedReportsPassword,
            importState.SourceLegacyCompletedReportsPassword, importState.TargetCompletedReportsPassword,
            importState.TargetLegacyCompletedReportsPassword, purpose, writeVersion2, out var reEncryptedPayload))
        {
            return reEncryptedPayload;
        }

        throw new InvalidOperationException($"Completed report {storageId} {blobName} could not be decrypted with the source registration.");
    }

    /// <summary>
    /// Re-keys schedule parameters. Unlike completed reports, the source schedule id is used to
    /// decrypt and the target schedule id to encrypt, because the id is bound into both formats.
    /// The output is always gzip-compressed, even when the input was not.
    /// </summary>
    private byte[] ReEncryptScheduleParameters(byte[] parameters, int sourceScheduleId, int targetScheduleId, ImportRegistrationState importState)
    {
        if (parameters is null || parameters.Length == 0)
        {
            return parameters!;
        }

        var payload = parameters;
        // Only gzip input that fails to decompress throws here. Input without the gzip signature
        // is used as the payload directly.
        if (IsGZip(parameters) && !TryDecompress(parameters, out payload!))
        {
            throw new InvalidOperationException($"Schedule {sourceScheduleId} parameters could not be decompressed.");
        }

        if (TryReEncryptPayload(payload!, sourceScheduleId.ToString(), targetScheduleId.ToString(), importState.SourceCompletedReportsPassword,
            importState.SourceLegacyCompletedReportsPassword, importState.TargetCompletedReportsPassword,
            importState.TargetLegacyCompletedReportsPassword, EncryptionPurpose.ScheduledReportParameters,
            configuration.GetValue("Encryption:WriteVersion2", true), out var reEncryptedPayload))
        {
            return CompressBytes(reEncryptedPayload);
        }

        throw new InvalidOperationException($"Schedule {sourceScheduleId} parameters could not be decrypted with the source registration.");
    }

    /// <summary>
    /// Decrypts with the source passwords under sourceId and encrypts with the target passwords
    /// under targetId. It returns false instead of throwing when decryption fails, because
    /// DecryptCompletedReportStream turns any error into null.
    /// </summary>
    internal static bool TryReEncryptPayload(byte[] encryptedPayload, string sourceId, string targetId,
        string sourceVersion2Password, string? sourceLegacyPassword,
        string targetVersion2Password, string? targetLegacyPassword,
        EncryptionPurpose purpose, bool writeVersion2, out byte[] reEncryptedPayload)
    {
        reEncryptedPayload = null!;
        using var encryptedStream = new MemoryStream(encryptedPayload);
        using var decryptedStream = DecryptCompletedReportStream(encryptedStream, sourceId, sourceVersion2Password, sourceLegacyPassword, purpose);
        if (decryptedStream is null)
        {
            return false;
        }

        using var reEncryptedStream = EncryptCompletedReportStream(decryptedStream, targetId, targetVersion2Password, targetLegacyPassword, purpose, writeVersion2);
        reEncryptedPayload = reEncryptedStream.ToArray();
        return true;
    }

    /// <summary>
    /// Checks for the two-byte gzip signature 0x1f 0x8b. A match does not prove the data is valid
    /// gzip, so TryDecompress can still fail.
    /// </summary>
    private static bool IsGZip(byte[] bytes)
        => bytes is not null && bytes.Length >= 2 && bytes[0] == 0x1f && bytes[1] == 0x8b;

    /// <summary>
    /// Any exception while decompressing, such as a corrupt stream, is reported as false with a
    /// null output.
    /// </summary>
    private static bool TryDecompress(byte[] compressedBytes, out byte[] decompressedBytes)
    {
        decompressedBytes = null!;
        try
        {
            using var inputStream = new MemoryStream(compressedBytes);
            using var gzipStream = new GZipStream(inputStream, CompressionMode.Decompress, leaveOpen: true);
            using var outputStream = new MemoryStream();
            gzipStream.CopyTo(outputStream);
            decompressedBytes = outputStream.ToArray();
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static byte[] CompressBytes(byte[] bytes)
    {
        using var outputStream = new MemoryStream();
        // The gzip stream has to be disposed before ToArray so that its final block and trailer
        // are written into outputStream.
        using (var gzipStream = new GZipStream(outputStream, CompressionMode.Compress, leaveOpen: true))
        {
            gzipStream.Write(bytes, 0, bytes.Length);
        }

        return outputStream.ToArray();
    }

    /// <summary>
    /// Chooses the format from the bytes. Data with the authenticated codec's binary signature is
    /// decrypted with the version-2 password, and any other data is decrypted as legacy CBC with
    /// the legacy password. All failures, including a wrong password or bad padding, return null.
    /// </summary>
    private static MemoryStream? DecryptCompletedReportStream(MemoryStream input, string id, string version2Password, string? legacyPassword, EncryptionPurpose purpose)
    {
        try
        {
            var inputBytes = input.ToArray();
            if (AuthenticatedEncryptionCodec.HasBinarySignature(inputBytes))
            {
                return new MemoryStream(AuthenticatedEncryptionCodec.Decrypt(inputBytes, version2Password, purpose, id), writable: false);
            }

            return TransformCompletedReportStream(input, id, legacyPassword!, encrypt: false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the authenticated format when writeVersion2 is set, and otherwise the legacy CBC
    /// format with the legacy password.
    /// </summary>
    private static MemoryStream EncryptCompletedReportStream(MemoryStream input, string id, string version2Password, string? legacyPassword, EncryptionPurpose purpose, bool writeVersion2)
    {
        if (writeVersion2)
        {
            return new MemoryStream(AuthenticatedEncryptionCodec.Encrypt(input.ToArray(), version2Password, purpose, id), writable: false);
        }

        return TransformCompletedReportStream(input, id, legacyPassword!, encrypt: true);
    }

    /// <summary>
    /// Runs AES-256-CBC in either direction. The salt is the SHA-256 of the UTF-8 id, and PBKDF2
    /// with 1000 iterations yields 32 key bytes and then the next 16 bytes as the IV. Key and IV
    /// therefore depend only on password and id, and the same pair must be used to decrypt.
    /// </summary>
    private static MemoryStream TransformCompletedReportStream(MemoryStream input, string id, string password, bool encrypt)
    {
        using var rijndael = new RijndaelManaged();
        using var sha256 = SHA256.Create();
        var passwordBytes = Encoding.UTF8.GetBytes(password);
        var saltBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(id));
        using var key = new Rfc2898DeriveBytes(passwordBytes, saltBytes, 1000);
        rijndael.Key = key.GetBytes(32);
        rijndael.IV = key.GetBytes(16);
        rijndael.Mode = CipherMode.CBC;

        // The output stream is not disposed here. leaveOpen keeps it usable after the crypto
        // stream closes, and the caller owns it.
        var outputStream = new MemoryStream();
        using (var cryptoStream = new CryptoStream(outputStream, encrypt ? rijndael.CreateEncryptor() : rijndael.CreateDecryptor(), CryptoStreamMode.Write, leaveOpen: true))
        {
            input.Position = 0;
            input.CopyTo(cryptoStream);
            // Writes the final padded block. When decrypting, a wrong key usually shows up here as
            // a padding exception.
            cryptoStream.FlushFinalBlock();
        }

        outputStream.Position = 0;
        return outputStream;
    }

    /// <summary>
    /// Copies identity fields, including the password hash and security stamp, so that the imported
    /// account keeps its credentials and lockout state. Id is not copied, so the target user keeps
    /// its own key.
    /// </summary>
    private static void CopyUser(IdentityUser source, IdentityUser target)
    {
        target.UserName = source.UserName;
        target.NormalizedUserName = source.NormalizedUserName;
        target.Email = source.Email;
        target.NormalizedEmail = source.NormalizedEmail;
        target.EmailConfirmed = source.EmailConfirmed;
        target.PasswordHash = source.PasswordHash;
        target.SecurityStamp = source.SecurityStamp;
        target.ConcurrencyStamp = source.ConcurrencyStamp;
        target.PhoneNumber = source.PhoneNumber;
        target.PhoneNumberConfirmed = source.PhoneNumberConfirmed;
        target.TwoFactorEnabled = source.TwoFactorEnabled;
        target.LockoutEnd = source.LockoutEnd;
        target.LockoutEnabled = source.LockoutEnabled;
        target.AccessFailedCount = source.AccessFailedCount;
    }

    /// <summary>
    /// Non-numeric assignment ids pass through unchanged and count as mapped. Numeric ids must be
    /// in AssignmentIds: for example "42" with AssignmentIds[42] = 107 gives "107", while an
    /// unknown "43" returns false.
    /// </summary>
    private static bool TryMapAssignmentId(string? sourceAssignmentId, ImportMaps maps, out string? targetAssignmentId)
    {
        targetAssignmentId = null;
        if (string.IsNullOrWhiteSpace(sourceAssignmentId))
        {
            return false;
        }

        if (!int.TryParse(sourceAssignmentId, out var sourceId))
        {
            targetAssignmentId = sourceAssignmentId;
            return true;
        }

        if (!maps.AssignmentIds.TryGetValue(sourceId, out var targetId))
        {
            return false;
        }

        targetAssignmentId = targetId.ToString();
        return true;
    }

    /// <summary>
    /// Blank ids and ids missing from the map both return false with a null target id.
    /// </summary>
    private static bool TryMapString(Dictionary<string, string> map, string? sourceId, out string? targetId)
    {
        targetId = null;
        return !string.IsNullOrWhiteSpace(sourceId) && map.TryGetValue(sourceId, out targetId);
    }

    private static string? MapNullableString(Dictionary<string, string> map, string? sourceId)
        => TryMapString(map, sourceId, out var targetId) ? targetId : null;

    private static int? MapNullableInt(Dictionary<int, int> map, int? sourceId)
        => sourceId.HasValue && map.TryGetValue(sourceId.Value, out var targetId) ? targetId : null;

    /// <summary>
    /// Builds a key that identifies a log row by its content, for example to recognise a log
    /// already imported. Null and empty fields give the same text, and the timestamp uses the
    /// round-trip "O" format.
    /// </summary>
    private static string BuildLogImportKey(Log log)
    {
        var parts = new[]
        {
            log.TimeStamp?.ToString("O") ?? "",
            log.ApplicationType ?? "",
            log.ErrorType ?? "",
            log.Version ?? "",
            log.Process ?? "",
            log.MemoryUsage?.ToString() ?? "",
            log.AvailableMemory?.ToString() ?? "",
            log.UserId ?? "",
            log.ErrorId?.ToString() ?? "",
            log.ConnectionProfileID?.ToString() ?? "",
            log.ViewId ?? "",
            log.Message ?? "",
            log.Exception ?? ""
        };

        // Joins the fields with the U+001F unit separator, a character that ordinary field text is
        // unlikely to contain, so adjacent fields rarely run together into the same key.
        return string.Join("\u001f", parts);
    }

    /// <summary>
    /// Trims and upper-cases the type and folds aliases. For example " my sql " becomes "MY SQL"
    /// and then "MYSQL". Unknown types come back trimmed and upper-cased, and null stays null.
    /// </summary>
    private static string NormalizeDatabaseType(string? databaseType)
        => databaseType?.Trim().ToUpperInvariant() switch
        {
            "MYSQL" or "MY SQL" => "MYSQL",
            "ORACLE" => "ORACLE",
            "MSSQL" or "MS SQL" or "SQLSERVER" or "SQL SERVER" => "MSSQL",
            var normalized => normalized?.Trim().ToUpperInvariant()
        };

    private static string BuildSourceConnectionFailureMessage(string? databaseType, Exception exception)
    {
        var normalizedType = NormalizeDatabaseType(databaseType);
        var messages = string.Join(" ", GetExceptionMessages(exception));
        // Only MSSQL errors that mention "Instance failure" anywhere in the exception chain get
        // the named-instance guidance. Every other error reports the innermost message.
        if (normalizedType == "MSSQL" &&
            messages.Contains("Instance failure", StringComparison.OrdinalIgnoreCase))
        {
            return "Could not connect to the source MSSQL database. SQL Server reported \"Instance failure\". If this is a named instance like SERVER\\SQLEXPRESS, confirm the instance is reachable from the new WebReports server, SQL Browser/UDP 1434 is available or use an explicit host and port, and the WebReports app identity has permission to connect.";
        }

        return $"Could not connect to the source {normalizedType} database. {GetMostSpecificExceptionMessage(exception)}";
    }

    private static string BuildSourceSchemaFailureMessage(string? databaseType, Exception exception)
        => $"Connected to the source {NormalizeDatabaseType(databaseType)} database, but it could not be verified as a WebReports database. {GetMostSpecificExceptionMessage(exception)}";

    /// <summary>
    /// Only an exact top-level "Instance failure." message, including the period, is rewritten into
    /// the MSSQL connection message.
    /// </summary>
    private static string BuildImportFailureMessage(Exception exception)
        => exception.Message == "Instance failure."
            ? BuildSourceConnectionFailureMessage("MSSQL", exception)
            : exception.Message;

    /// <summary>
    /// Returns the innermost non-blank message in the chain and falls back to the top-level message
    /// when every message is blank.
    /// </summary>
    private static string GetMostSpecificExceptionMessage(Exception exception)
        => GetExceptionMessages(exception).LastOrDefault(m => !string.IsNullOrWhiteSpace(m)) ??
           exception.Message;

    /// <summary>
    /// Walks from the exception through its InnerException chain, outermost first, and skips blank
    /// messages.
    /// </summary>
    private static IEnumerable<string> GetExceptionMessages(Exception exception)
    {
        var current = exception;
        while (current is not null)
        {
            if (!string.IsNullOrWhiteSpace(current.Message))
            {
                yield return current.Message;
            }

            current = current.InnerException;
        }
    }

    /// <summary>
    /// Rejects a request with an ArgumentException when it is null, lacks a source unique id or
    /// connection string, names a type other than MSSQL, MYSQL or ORACLE after normalisation, or
    /// selects none of the fourteen import areas.
    /// </summary>
    private static void ValidateRequest(WebReportsImportRequest request)
    {
        if (request is null)
        {
            throw new ArgumentException("Import request is required.");
        }

        if (string.IsNullOrWhiteSpace(request.SourceUniqueId))
        {
            throw new ArgumentException("Source Unique ID is required.");
        }

        if (string.IsNullOrWhiteSpace(request.SourceConnectionString))
        {
            throw new ArgumentException("Source connection string is required.");
        }

        var databaseType = NormalizeDatabaseType(request.SourceDatabaseType);
        if (databaseType is not "MSSQL" and not "MYSQL" and not "ORACLE")
        {
            throw new ArgumentException("Source database type must be MSSQL, MYSQL, or ORACLE.");
        }

        if (!request.ImportConnectionProfiles && !request.ImportConfigurationSettings && !request.ImportApiKeys &&
            !request.ImportTenants && !request.ImportEmail && !request.ImportUdfs && !request.ImportRoles &&
            !request.ImportUsers && !request.ImportReports && !request.ImportReportAssignments && !request.ImportSchedules &&
            !request.ImportCompletedReports && !request.ImportLogs && !request.ImportStatistics)
        {
            throw new ArgumentException("Select at least one WebReports data area to import.");
        }
    }

    /// <summary>
    /// Updates progress only for a known job id. An unknown id is ignored without error.
    /// </summary>
    private void SetStatus(Guid jobId, int percentComplete, string step, string message)
    {
        if (jobs.TryGetValue(jobId, out var status))
        {
            status.PercentComplete = percentComplete;
            status.CurrentStep = step;
            status.Message = message;
        }
    }

    private void SetComplete(Guid jobId, bool succeeded, string message)
    {
        if (jobs.TryGetValue(jobId, out var status))
        {
            status.IsRunning = false;
            status.IsComplete = true;
            status.Succeeded = succeeded;
            // On failure the percentage stays at the last reported value, so the status shows how
            // far the job got.
            status.PercentComplete = succeeded ? 100 : status.PercentComplete;
            status.CurrentStep = succeeded ? "Complete" : "Failed";
            status.Message = message;
            status.Details.Add(message);
        }
    }

    private void AddDetail(Guid jobId, string detail)
    {
        if (jobs.TryGetValue(jobId, out var status))
        {
            status.Details.Add(detail);
        }
    }

    /// <summary>
    /// Skips the first message in the chain, the outermost, and adds only the inner exception
    /// messages as details.
    /// </summary>
    private void AddExceptionDetails(Guid jobId, Exception exception)
    {
        foreach (var message in GetExceptionMessages(exception).Skip(1))
        {
            AddDetail(jobId, message);
        }
    }

    /// <summary>
    /// Returns a snapshot with its own new details collection, so details added to the live status
    /// later do not appear in a copy already handed out.
    /// </summary>
    private static WebReportsImportStatus CloneStatus(WebReportsImportStatus status)
        => new()
        {
            JobId = status.JobId,
            IsRunning = status.IsRunning,
            IsComplete = status.IsComplete,
            Succeeded = status.Succeeded,
            PercentComplete = status.PercentComplete,
            CurrentStep = status.CurrentStep,
            Message = status.Message,
            Details = [.. status.Details]
        };
}
