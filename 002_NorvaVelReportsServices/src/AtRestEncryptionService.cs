/*
 * Encrypts and decrypts stored strings. It writes a version-2 authenticated format unless
 * configuration turns that off, and it reads both that format and the older one. Version-2 values
 * are "wr2:" followed by the base64 envelope from AuthenticatedEncryptionCodec, bound to a purpose
 * and context. Other values go to the legacy IEncryptionService, after an optional "wrenc:" prefix
 * is removed. Decrypt reports failure through a result object instead of throwing, and it marks
 * results that came through the legacy path.
 */
using NorvaVel.Reports.Core;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using Microsoft.Extensions.Configuration;
using System;
using System.Text;

namespace NorvaVel.Reports.Services
{
    public sealed class AtRestEncryptionService : IAtRestEncryptionService
    {
        private const string LegacyConfigurationPrefix = "wrenc:";
        private readonly IEncryptionService legacyEncryptionService;
        private readonly IConfiguration configuration;
        private readonly AuthenticatedEncryptionKeyCache keyCache;

        public AtRestEncryptionService(IEncryptionService legacyEncryptionService, IConfiguration configuration, AuthenticatedEncryptionKeyCache? keyCache = null)
        {
            this.legacyEncryptionService = legacyEncryptionService;
            this.configuration = configuration;
            this.keyCache = keyCache;
        }

        /// <summary>
        /// The ordinal match makes the prefix case-sensitive, so "WR2:" is treated as legacy.
        /// </summary>
        public bool IsVersion2(string? value)
        {
            return !string.IsNullOrEmpty(value) && value.StartsWith("wr2:", StringComparison.Ordinal);
        }

        public string Encrypt(string? plaintext, string? passphrase, EncryptionPurpose purpose, string? context)
        {
            // A missing setting counts as true; when it is false, the legacy service is used and
            // purpose and context play no part.
            if (!configuration.GetValue("Encryption:WriteVersion2", true))
                return legacyEncryptionService.Encrypt(plaintext ?? string.Empty, passphrase);

            var envelope = AuthenticatedEncryptionCodec.Encrypt(
                Encoding.UTF8.GetBytes(plaintext ?? string.Empty), passphrase, purpose, context);
            return "wr2:" + Convert.ToBase64String(envelope);
        }

        public AtRestDecryptionResult Decrypt(string? protectedValue, string? passphrase, EncryptionPurpose purpose, string? context)
        {
            if (protectedValue is null)
                return AtRestDecryptionResult.Failure();

            if (IsVersion2(protectedValue))
            {
                try
                {
                    var envelope = Convert.FromBase64String(protectedValue["wr2:".Length..]);
                    var plaintext = AuthenticatedEncryptionCodec.Decrypt(envelope, passphrase, purpose, context, keyCache);
                    return AtRestDecryptionResult.Success(Encoding.UTF8.GetString(plaintext));
                }
                catch (Exception)
                {
                    return AtRestDecryptionResult.Failure();
                }
            }

            var legacyValue = protectedValue.StartsWith(LegacyConfigurationPrefix, StringComparison.Ordinal)
                ? protectedValue[LegacyConfigurationPrefix.Length..]
                : protectedValue;
            var legacy = legacyEncryptionService.Decrypt(legacyValue, passphrase);
            // The legacy service reports failure with the "Incorrect Key" string; the true
            // argument marks both outcomes as coming from the legacy format.
            return legacy == "Incorrect Key" ? AtRestDecryptionResult.Failure(true) : AtRestDecryptionResult.Success(legacy, true);
        }
    }
}
