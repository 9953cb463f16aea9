/*
 * Data shapes for signed documents: a mutable certificate-and-signature pair, and an immutable
 * verification outcome that also records whether the document was unsigned.
 */
namespace NorvaVel.Reports.Web.Extensions.CustomerModules;

public sealed class ExtensionDocumentSignature
{
    public string Certificate { get; set; } = string.Empty;

    public string Signature { get; set; } = string.Empty;
}

public sealed record SignedDocumentVerificationResult(
    bool Succeeded,
    string SignerThumbprint,
    string Message,
    bool WasUnsigned = false
);
