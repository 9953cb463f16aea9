/*
 * Data shapes for signed marketplace trust: the envelope carries a key ID, a payload and its
 * signature, and the document holds a schema version, a sequence number, issue and expiry times,
 * and two lists of signer thumbprints.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorvaVel.Reports.Web.Extensions.CustomerModules;

public sealed class ExtensionMarketplaceTrustEnvelope
{
    public string KeyId { get; set; } = string.Empty;
    public string Payload { get; set; } = string.Empty;
    public string Signature { get; set; } = string.Empty;
}

public sealed class ExtensionMarketplaceTrustDocument
{
    public int SchemaVersion { get; set; } = 1;
    public long Sequence { get; set; }
    public DateTimeOffset IssuedAtUtc { get; set; }
    public DateTimeOffset ExpiresAtUtc { get; set; }
    public List<string> EntitlementSignerThumbprints { get; set; } = [];
    public List<string> PackageSignerThumbprints { get; set; } = [];
}
