/*
 * Encrypts and decrypts strings and memory streams for a caller-supplied id. By default it writes
 * a newer authenticated format through AuthenticatedEncryptionCodec, and otherwise an AES-CBC
 * format keyed from the legacy password. WriteVersion2 reads a configuration flag that picks the
 * write format only. Reads detect the format from the data itself (a "wr2:" text prefix or a
 * binary signature), so both formats stay readable whichever one is being written. New-format
 * writes decrypt their own output before returning it. Failures are caught and returned as values:
 * strings come back empty or as "Incorrect Key", and streams come back as null.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace NorvaVel.Reports.Services;

public class EncryptionServiceCBC : IEncryptionServiceCBC
{
    private readonly IPasswordService passwordService;
    private readonly ILogger<EncryptionServiceCBC> logger;
    /// <summary>
    /// Optional; when it is null, WriteVersion2 treats the flag as on and the new format is
    /// written.
    /// </summary>
    private readonly IConfiguration? configuration;
    /// <summary>
    /// Passed only to decryption of stored payloads; the verification decrypt inside Encrypt passes
    /// null instead.
    /// </summary>
    private readonly AuthenticatedEncryptionKeyCache? keyCache;

    public EncryptionServiceCBC(
        IPasswordService passwordService,
        ILogger<EncryptionServiceCBC> logger,
        IConfiguration? configuration = null,
        AuthenticatedEncryptionKeyCache? keyCache = null)
    {
        this.passwordService = passwordService;
        this.logger = logger;
        this.configuration = configuration;
        this.keyCache = keyCache;
    }

    public string Encrypt(string input, string id)
    {
        return Encrypt(input, id, EncryptionPurpose.General);
    }

    public string Encrypt(string input, string id, EncryptionPurpose purpose)
    {
        if (!WriteVersion2())
        {
            return EncryptLegacy(input, id);
        }

        try
        {
            // On this path a null input is encrypted as an empty string rather than failing.
            byte[] plaintext = System.Text.Encoding.UTF8.GetBytes(input ?? string.Empty);
            string password = this.passwordService.CreatePass();
            byte[] encrypted = AuthenticatedEncryptionCodec.Encrypt(plaintext, password, purpose, id);
            // Round-trip check with the same password, purpose and id, so output that cannot be
            // read back is never returned.
            byte[] verified = AuthenticatedEncryptionCodec.Decrypt(encrypted, password, purpose, id, null);
            // FixedTimeEquals also returns false when the lengths differ, so a truncated result
            // fails the check too.
            if (!CryptographicOperations.FixedTimeEquals(plaintext, verified))
            {
                throw new CryptographicException("WR2 encryption verification failed.");
            }

            // Base64 never contains ':', so legacy ciphertext text can never start with this
            // prefix, and Decrypt can route on it.
            return "wr2:" + Convert.ToBase64String(encrypted);
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "{Service} WR2 encryption failed.", nameof(EncryptionServiceCBC));
            // An empty string is the failure signal for string encryption on both the new and the
            // legacy path.
            return string.Empty;
        }
    }

    public string Decrypt(string input, string id)
    {
        return Decrypt(input, id, EncryptionPurpose.General);
    }

    public string Decrypt(string input, string id, EncryptionPurpose purpose)
    {
        // Ordinal prefix test; null, empty and unprefixed input all go to the legacy decryptor.
        if (!string.IsNullOrEmpty(input) && input.StartsWith("wr2:", StringComparison.Ordinal))
        {
            try
            {
                byte[] encrypted = Convert.FromBase64String(input.Substring("wr2:".Length));
                byte[] plaintext = AuthenticatedEncryptionCodec.Decrypt(
                    encrypted,
                    this.passwordService.CreatePass(),
                    purpose,
                    id,
                    this.keyCache);
                return System.Text.Encoding.UTF8.GetString(plaintext);
            }
            catch (Exception ex)
            {
                this.logger.LogWarning(ex, "{Service} WR2 decryption failed.", nameof(EncryptionServiceCBC));
                // Same sentinel text the legacy decryptor returns, so callers see one failure
                // value whichever format was read.
                return "Incorrect Key";
            }
        }

        return DecryptLegacy(input, id);
    }

    public MemoryStream Encrypt(MemoryStream input, string id)
    {
        return Encrypt(input, id, EncryptionPurpose.General);
    }

    public MemoryStream Encrypt(MemoryStream input, string id, EncryptionPurpose purpose)
    {
        if (!WriteVersion2())
        {
            return EncryptLegacy(input, id);
        }

        try
        {
            // ToArray copies the whole buffer regardless of the stream's current Position.
            byte[] plaintext = input.ToArray();
            string password = this.passwordService.CreatePass();
            byte[] encrypted = AuthenticatedEncryptionCodec.Encrypt(plaintext, password, purpose, id);
            byte[] verified = AuthenticatedEncryptionCodec.Decrypt(encrypted, password, purpose, id, null);
            if (!CryptographicOperations.FixedTimeEquals(plaintext, verified))
            {
                throw new CryptographicException("WR2 encryption verification failed.");
            }

            // Read-only stream over the ciphertext, positioned at 0.
            return new MemoryStream(encrypted, writable: false);
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "{Service} WR2 encryption failed.", nameof(EncryptionServiceCBC));
            return null;
        }
    }

    public MemoryStream Decrypt(MemoryStream input, string id)
    {
        return Decrypt(input, id, EncryptionPurpose.General);
    }

    public MemoryStream Decrypt(MemoryStream input, string id, EncryptionPurpose purpose)
    {
        if (input == null)
        {
            return null;
        }

        byte[] payload = input.ToArray();
        // Payloads without the codec's binary signature are treated as legacy CBC data;
        // DecryptLegacy rewinds the input itself.
        if (!AuthenticatedEncryptionCodec.HasBinarySignature(payload))
        {
            return DecryptLegacy(input, id);
        }

        try
        {
            byte[] plaintext = AuthenticatedEncryptionCodec.Decrypt(
                payload,
                this.passwordService.CreatePass(),
                purpose,
                id,
                this.keyCache);

            return new MemoryStream(plaintext, writable: false);
        }
        catch (Exception ex)
        {
            this.logger.LogWarning(ex, "{Service} WR2 decryption failed.", nameof(EncryptionServiceCBC));
            return null;
        }
    }

    /// <summary>
    /// Returns the SHA-256 of the UTF-8 text as 64 lowercase hex characters, two per byte (0x0A
    /// gives "0a"), or null for null or empty input.
    /// </summary>
    public string GetSHA256Hash(string source)
    {
        if (string.IsNullOrEmpty(source))
        {
            return null;
        }

        using var sha256Hash = System.Security.Cryptography.SHA256.Create();
        byte[] bytes = sha256Hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(source));
        var builder = new System.Text.StringBuilder();
        foreach (byte @byte in bytes)
        {
            builder.Append(@byte.ToString("x2"));
        }

        return builder.ToString();
    }

    private bool WriteVersion2()
    {
        // GetValue returns true when the key is missing, and a null configuration makes the whole
        // expression null, which is not equal to false; only an explicit false selects legacy
        // writing.
        return this.configuration?.GetValue("Encryption:WriteVersion2", true) != false;
    }

    /// <summary>
    /// The key and IV both come from PBKDF2 over the legacy password with 1000 iterations, salted
    /// with the SHA-256 of the UTF-8 id. The first 32 derived bytes form the key and the next 16
    /// form the IV; the read side must derive them in the same order.
    /// </summary>
    private string EncryptLegacy(string input, string id)
    {
        try
        {
            using var aes = new System.Security.Cryptography.RijndaelManaged();
            using var sha256 = System.Security.Cryptography.SHA256.Create();
            var passBytes = System.Text.Encoding.UTF8.GetBytes(this.passwordService.CreateLegacyPass());
            var saltBytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(id));
            // The iteration count, the salt rule and the byte order must stay identical in
            // DecryptLegacy and ConfigureLegacyAes, or previously written legacy data stops
            // decrypting.
            using var pass = new System.Security.Cryptography.Rfc2898DeriveBytes(passBytes, saltBytes, 1000);
            aes.Key = pass.GetBytes(32);
            aes.IV = pass.GetBytes(16);
            aes.Mode = System.Security.Cryptography.CipherMode.CBC;
            using var encryptor = aes.CreateEncryptor();
            byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(input);
            // Output is plain Base64 with no prefix; this is what makes Decrypt route such text
            // here.
            return System.Convert.ToBase64String(encryptor.TransformFinalBlock(inputBytes, 0, inputBytes.Length));
        }
        catch
        {
            return string.Empty;
        }
    }

    private string DecryptLegacy(string input, string id)
    {
        try
        {
            using var aes = new System.Security.Cryptography.RijndaelManaged();
            using var sha256 = System.Security.Cryptography.SHA256.Create();
            var passBytes = System.Text.Encoding.UTF8.GetBytes(this.passwordService.CreateLegacyPass());
            var saltBytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(id));
            using var pass = new System.Security.Cryptography.Rfc2898DeriveBytes(passBytes, saltBytes, 1000);
            aes.Key = pass.GetBytes(32);
            aes.IV = pass.GetBytes(16);
            aes.Mode = System.Security.Cryptography.CipherMode.CBC;
            using var decryptor = aes.CreateDecryptor();
            byte[] cipherBytes = System.Convert.FromBase64String(input);
            return System.Text.Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length));
        }
        catch
        {
            // Any failure here, including bad Base64, a null input or a padding mismatch from a
            // wrong key, returns this text.
            return "Incorrect Key";
        }
    }

    private MemoryStream EncryptLegacy(MemoryStream input, string id)
    {
        try
        {
            using var aes = new System.Security.Cryptography.RijndaelManaged();
            ConfigureLegacyAes(aes, id);
            var outputStream = new MemoryStream();
            // leaveOpen keeps outputStream usable after the CryptoStream is disposed, so it can be
            // returned.
            using (var crypt = new System.Security.Cryptography.CryptoStream(
                outputStream,
                aes.CreateEncryptor(),
                CryptoStreamMode.Write,
                leaveOpen: true))
            {
                // Rewinds so the whole input is processed regardless of where the caller left the
                // position.
                input.Position = 0;
                input.CopyTo(crypt);
                // Writes the final padded block; without this the last block would be missing from
                // the output.
                crypt.FlushFinalBlock();
            }

            // Rewinds the result so the caller can read it from the start.
            outputStream.Position = 0;
            return outputStream;
        }
        catch (Exception ex)
        {
            // Logging is wrapped so that a failure inside it cannot escape, and null is still
            // returned.
            try
            {
                LoggingExtension.LogApplication(this.logger, "EncryptionService | Error Encrypting: " + ex.Message, "Executions", "Error");
            }
            catch
            {
            }

            return null;
        }
    }

    private MemoryStream DecryptLegacy(MemoryStream input, string id)
    {
        try
        {
            using var aes = new System.Security.Cryptography.RijndaelManaged();
            ConfigureLegacyAes(aes, id);
            var outputStream = new MemoryStream();
            using (var crypt = new System.Security.Cryptography.CryptoStream(
                outputStream,
                aes.CreateDecryptor(),
                CryptoStreamMode.Write,
                leaveOpen: true))
            {
                input.Position = 0;
                input.CopyTo(crypt);
                crypt.FlushFinalBlock();
            }

            outputStream.Position = 0;
            return outputStream;
        }
        catch (Exception ex)
        {
            try
            {
                LoggingExtension.LogApplication(
                    this.logger,
                    ex,
                    "Error : EncryptionServiceCBC | " + ex.Message,
                    new LogAction { ApplicationType = "WebReports", ErrorType = "Error" });
            }
            catch
            {
            }

            return null;
        }
    }

    /// <summary>
    /// Applies the same derivation as the string methods, so for a given id the stream and string
    /// legacy formats use one key and IV.
    /// </summary>
    private void ConfigureLegacyAes(System.Security.Cryptography.RijndaelManaged aes, string id)
    {
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        var passBytes = System.Text.Encoding.UTF8.GetBytes(this.passwordService.CreateLegacyPass());
        var saltBytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(id));
        using var pass = new System.Security.Cryptography.Rfc2898DeriveBytes(passBytes, saltBytes, 1000);
        aes.Key = pass.GetBytes(32);
        aes.IV = pass.GetBytes(16);
        aes.Mode = System.Security.Cryptography.CipherMode.CBC;
    }
}
