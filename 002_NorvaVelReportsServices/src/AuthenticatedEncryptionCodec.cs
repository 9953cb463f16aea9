/*
 * Seals a byte payload under a passphrase with AES-256-CBC plus HMAC-SHA256 and opens such
 * envelopes again. Encrypt draws a fresh salt and IV and stretches the passphrase with PBKDF2 into
 * 64 bytes. It encrypts with the first 32 bytes and tags the header, the ciphertext and the
 * caller's context with the last 32. Decrypt parses and bounds-checks the same header, derives the
 * keys (optionally through AuthenticatedEncryptionKeyCache), checks the tag in fixed time and only
 * then decrypts. The context is never stored, so both calls must pass the same one.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using NorvaVel.Reports.Core.Models;

namespace NorvaVel.Reports.Services;

internal static class AuthenticatedEncryptionCodec {
    private const byte FormatVersion = 2;
    /// <summary>
    /// 50 bytes: signature 8, version 1, purpose 1, iteration count 4, salt 16, IV 16, ciphertext
    /// length 4; the 32-byte tag follows the ciphertext.
    /// </summary>
    private const int FixedHeaderLength = 8 + 1 + 1 + 4 + 16 + 16 + 4;
    internal const string StringPrefix = "wr2:";
    internal const int Iterations = 100_000;
    internal const int SaltLength = 16;
    internal const int IvLength = 16;
    /// <summary>
    /// Also used as the size of each key half, since the 64-byte PBKDF2 output splits into a
    /// 32-byte AES key and a 32-byte HMAC key.
    /// </summary>
    internal const int TagLength = 32;
    private static readonly byte[] Signature = Encoding.ASCII.GetBytes("BWR2ENC!");

    /// <summary>
    /// Returns false for input shorter than the signature instead of throwing.
    /// </summary>
    internal static bool HasBinarySignature(ReadOnlySpan<byte> value) => value.Length >= Signature.Length && value[..Signature.Length].SequenceEqual(Signature);

    internal static byte[] Encrypt(byte[] plaintext, string passphrase, EncryptionPurpose purpose, string context) {
        if (plaintext == null) throw new ArgumentNullException(nameof(plaintext));
        if (string.IsNullOrEmpty(passphrase)) throw new ArgumentException("An encryption passphrase is required.", nameof(passphrase));
        var salt = RandomNumberGenerator.GetBytes(SaltLength);
        var iv = RandomNumberGenerator.GetBytes(IvLength);
        var keyMaterial = DeriveKeys(passphrase, salt, Iterations);
        try {
            byte[] ciphertext;
            using (var aes = Aes.Create()) {
                aes.KeySize = 256;
                aes.Key = keyMaterial.AsSpan(0, TagLength).ToArray();
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using var encryptor = aes.CreateEncryptor();
                // PKCS7 always pads, so a 5-byte plaintext gives 16 bytes of ciphertext, a 66-byte
                // envelope and a 98-byte result once the tag is appended.
                ciphertext = encryptor.TransformFinalBlock(plaintext, 0, plaintext.Length);
            }
            var envelope = new byte[FixedHeaderLength + ciphertext.Length];
            var offset = 0;
            Signature.CopyTo(envelope, offset); offset += Signature.Length;
            envelope[offset++] = FormatVersion;
            envelope[offset++] = (byte) purpose;
            BinaryPrimitives.WriteInt32BigEndian(envelope.AsSpan(offset, 4), Iterations); offset += 4;
            salt.CopyTo(envelope, offset); offset += SaltLength;
            iv.CopyTo(envelope, offset); offset += IvLength;
            BinaryPrimitives.WriteInt32BigEndian(envelope.AsSpan(offset, 4), ciphertext.Length); offset += 4;
            ciphertext.CopyTo(envelope, offset);
            // The tag covers every envelope byte plus the length-prefixed context, so changing any
            // header field, the ciphertext or the context makes Decrypt reject the envelope.
            var authenticated = AddContext(envelope, context);
            using var hmac = new HMACSHA256(keyMaterial.AsSpan(TagLength, TagLength).ToArray());
            var tag = hmac.ComputeHash(authenticated);
            var result = new byte[envelope.Length + tag.Length];
            envelope.CopyTo(result, 0); tag.CopyTo(result, envelope.Length);
            CryptographicOperations.ZeroMemory(authenticated);
            return result;
        }
        finally { CryptographicOperations.ZeroMemory(keyMaterial); }
    }

    internal static byte[] Decrypt(byte[] envelope, string passphrase, EncryptionPurpose expectedPurpose, string context, AuthenticatedEncryptionKeyCache keyCache = null) {
        if (envelope == null) throw new ArgumentNullException(nameof(envelope));
        if (string.IsNullOrEmpty(passphrase)) throw new ArgumentException("An encryption passphrase is required.", nameof(passphrase));
        // Anything shorter than header plus tag is rejected before any field is read, so the
        // fixed-offset reads below stay in range.
        if (envelope.Length < FixedHeaderLength + TagLength || !HasBinarySignature(envelope)) throw new CryptographicException("The WR2 envelope is malformed.");
        var offset = Signature.Length;
        var version = envelope[offset++];
        var purpose = (EncryptionPurpose) envelope[offset++];
        var iterations = BinaryPrimitives.ReadInt32BigEndian(envelope.AsSpan(offset, 4)); offset += 4;
        // The stored iteration count must lie between 10,000 and 10,000,000, which caps the PBKDF2
        // work any header can request.
        if (version != FormatVersion || purpose != expectedPurpose || iterations is < 10_000 or > 10_000_000) throw new CryptographicException("The WR2 envelope header is invalid.");
        var salt = envelope.AsSpan(offset, SaltLength).ToArray(); offset += SaltLength;
        var iv = envelope.AsSpan(offset, IvLength).ToArray(); offset += IvLength;
        var ciphertextLength = BinaryPrimitives.ReadInt32BigEndian(envelope.AsSpan(offset, 4)); offset += 4;
        // The declared length must be a positive multiple of the AES block size and must exactly
        // match the bytes between header and tag.
        if (ciphertextLength <= 0 || ciphertextLength % 16 != 0 || ciphertextLength != envelope.Length - FixedHeaderLength - TagLength) throw new CryptographicException("The WR2 ciphertext length is invalid.");
        var tagOffset = envelope.Length - TagLength;
        string cacheKey = null;
        // With a cache, keys are looked up by passphrase, header, tag, purpose and context, and
        // cacheKey is set only in that branch; the cache hands back a copy, which the finally
        // zeroes just like a fresh derivation.
        var keyMaterial = keyCache == null
            ? DeriveKeys(passphrase, salt, iterations)
            : keyCache.GetOrDerive(passphrase, envelope.AsSpan(0, FixedHeaderLength), envelope.AsSpan(tagOffset, TagLength), expectedPurpose, context, () => DeriveKeys(passphrase, salt, iterations), out cacheKey);
        try {
            var authenticated = AddContext(envelope.AsSpan(0, tagOffset).ToArray(), context);
            byte[] expectedTag;
            using (var hmac = new HMACSHA256(keyMaterial.AsSpan(TagLength, TagLength).ToArray())) expectedTag = hmac.ComputeHash(authenticated);
            var authentic = CryptographicOperations.FixedTimeEquals(expectedTag, envelope.AsSpan(tagOffset, TagLength));
            CryptographicOperations.ZeroMemory(authenticated);
            // A failed check drops the cache entry for this envelope, then throws before any
            // decryption is attempted.
            if (!authentic) {
                keyCache?.Remove(cacheKey);
                throw new CryptographicException("WR2 authentication failed.");
            }
            using var aes = Aes.Create();
            aes.KeySize = 256;
            aes.Key = keyMaterial.AsSpan(0, TagLength).ToArray();
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using var decryptor = aes.CreateDecryptor();
            // offset is 50 here, the start of the ciphertext.
            return decryptor.TransformFinalBlock(envelope, offset, ciphertextLength);
        }
        finally { CryptographicOperations.ZeroMemory(keyMaterial); }
    }

    /// <summary>
    /// Returns exactly 64 bytes, the size the key cache checks for.
    /// </summary>
    private static byte[] DeriveKeys(string passphrase, byte[] salt, int iterations) => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(passphrase), salt, iterations, HashAlgorithmName.SHA256, 64);

    /// <summary>
    /// A null context is treated as empty, so null and "" authenticate alike; the 4-byte big-endian
    /// length prefix keeps the envelope/context boundary unambiguous.
    /// </summary>
    private static byte[] AddContext(byte[] envelopeWithoutTag, string context) {
        var contextBytes = Encoding.UTF8.GetBytes(context ?? string.Empty);
        var result = new byte[envelopeWithoutTag.Length + 4 + contextBytes.Length];
        envelopeWithoutTag.CopyTo(result, 0);
        BinaryPrimitives.WriteInt32BigEndian(result.AsSpan(envelopeWithoutTag.Length, 4), contextBytes.Length);
        contextBytes.CopyTo(result, envelopeWithoutTag.Length + 4);
        return result;
    }
}
