/*
 * Checks a detached signature over a document's exact bytes, using a certificate carried in a JSON
 * signature envelope. The path-based overload handles missing files, a development-only unsigned
 * override and envelope parsing, then hands the document bytes to the span-based overload. That
 * overload checks the certificate thumbprint against the trust list, optionally checks the
 * certificate's validity period, and verifies a SHA-256 signature with the certificate's RSA or
 * ECDSA public key. Expected read, format and crypto failures come back as a failed result with a
 * message rather than as exceptions.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace NorvaVel.Reports.Web.Extensions.CustomerModules;

public static class SignedJsonDocumentVerifier
{
    /// <summary>
    /// Case-insensitive binding lets envelope keys such as "certificate" or "Certificate" both fill
    /// the same property.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public static SignedDocumentVerificationResult Verify(
        string documentPath,
        string signaturePath,
        IReadOnlyCollection<string> trustedSignerThumbprints,
        bool allowUnsigned,
        Microsoft.Extensions.Hosting.IHostEnvironment environment,
        DateTimeOffset? now = null,
        bool validateCertificateLifetime = true)
    {
        // A missing document always fails, because the development override below applies only to
        // a missing signature file.
        if (!File.Exists(documentPath))
        {
            return new SignedDocumentVerificationResult(false, null, $"The signed document was not found: {documentPath}", false);
        }

        if (!File.Exists(signaturePath))
        {
            // Both conditions are needed, so allowUnsigned on its own does nothing outside
            // Development; the accepted result has no thumbprint and its last flag set so callers
            // can turn it into a warning.
            return allowUnsigned && environment.IsDevelopment()
                ? new SignedDocumentVerificationResult(true, null, "Unsigned content was accepted by the development-only override.", true)
                : new SignedDocumentVerificationResult(false, null, $"The signature file was not found: {signaturePath}", false);
        }

        ExtensionDocumentSignature? signature;
        try
        {
            // A JSON literal null deserializes to null rather than throwing, which the check below
            // catches.
            signature = JsonSerializer.Deserialize<ExtensionDocumentSignature>(File.ReadAllBytes(signaturePath), JsonOptions);
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            return new SignedDocumentVerificationResult(false, null, $"The signature file could not be read: {ex.Message}", false);
        }
        if (signature is null || string.IsNullOrWhiteSpace(signature.Certificate) || string.IsNullOrWhiteSpace(signature.Signature))
        {
            return new SignedDocumentVerificationResult(false, null, "The signature file is incomplete.", false);
        }

        try
        {
            // The signature covers the raw file bytes, so reformatting the JSON, even whitespace
            // alone, makes a valid signature fail.
            return Verify(File.ReadAllBytes(documentPath), signature, trustedSignerThumbprints, now, validateCertificateLifetime);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or IOException)
        {
            return new SignedDocumentVerificationResult(false, null, $"The document signature could not be verified: {ex.Message}", false);
        }
    }

    public static SignedDocumentVerificationResult Verify(
        ReadOnlySpan<byte> content,
        ExtensionDocumentSignature signature,
        IReadOnlyCollection<string> trustedSignerThumbprints,
        DateTimeOffset? now = null,
        bool validateCertificateLifetime = true)
    {
        // Null arguments throw, unlike every other failure here, which returns a result.
        ArgumentNullException.ThrowIfNull(signature);
        ArgumentNullException.ThrowIfNull(trustedSignerThumbprints);
        if (string.IsNullOrWhiteSpace(signature.Certificate) || string.IsNullOrWhiteSpace(signature.Signature))
        {
            return new SignedDocumentVerificationResult(false, null, "The signature envelope is incomplete.", false);
        }

        try
        {
            // Invalid base64 raises FormatException and an unreadable certificate raises
            // CryptographicException, and both are caught below.
            using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(signature.Certificate));
            var thumbprint = NormalizeThumbprint(certificate.Thumbprint);
            // Both sides keep only hex digits and compare case-insensitively, so a configured
            // "ab:cd:ef" matches a certificate thumbprint "ABCDEF".
            var trusted = trustedSignerThumbprints.Select(NormalizeThumbprint).Any(value =>
                string.Equals(value, thumbprint, StringComparison.OrdinalIgnoreCase));
            // Trust is checked before the signature, so an untrusted signer still reports its
            // thumbprint for diagnostics.
            if (!trusted) return new SignedDocumentVerificationResult(false, thumbprint, "The signing certificate is not in the configured NorvaVel trust list.", false);

            if (validateCertificateLifetime)
            {
                var validationTime = now ?? DateTimeOffset.UtcNow;
                // The bounds are inclusive, so a time exactly equal to NotAfter still passes.
                if (validationTime < certificate.NotBefore.ToUniversalTime() || validationTime > certificate.NotAfter.ToUniversalTime())
                    return new SignedDocumentVerificationResult(false, thumbprint, "The signing certificate is outside its validity period.", false);
            }

            var signatureBytes = Convert.FromBase64String(signature.Signature);
            // RSA keys are checked only with PKCS#1 v1.5 padding, so an RSA-PSS signature fails
            // here.
            using var rsa = certificate.GetRSAPublicKey();
            if (rsa is not null)
            {
                var success = rsa.VerifyData(content, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                return success
                    ? new SignedDocumentVerificationResult(true, thumbprint, "The document signature is valid.", false)
                    : new SignedDocumentVerificationResult(false, thumbprint, "The document signature is invalid.", false);
            }

            // ECDsa.VerifyData expects the fixed-length IEEE P1363 signature format by default; a
            // certificate with neither key type gets "invalid" rather than an exception.
            using var ecdsa = certificate.GetECDsaPublicKey();
            var ecdsaSuccess = ecdsa is not null && ecdsa.VerifyData(content, signatureBytes, HashAlgorithmName.SHA256);
            return ecdsaSuccess
                ? new SignedDocumentVerificationResult(true, thumbprint, "The document signature is valid.", false)
                : new SignedDocumentVerificationResult(false, thumbprint, "The document signature is invalid.", false);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or IOException)
        {
            // The thumbprint is null here even when the certificate had already loaded.
            return new SignedDocumentVerificationResult(false, null, $"The document signature could not be verified: {ex.Message}", false);
        }
    }

    /// <summary>
    /// A null value becomes an empty string, and separators or spaces are dropped, so "AB CD"
    /// becomes "ABCD".
    /// </summary>
    private static string NormalizeThumbprint(string value) =>
        new((value ?? string.Empty).Where(Uri.IsHexDigit).ToArray());
}
