using System.Security.Cryptography;

namespace NorvaVel.Reports.Web.Services;

/// <summary>
/// SHA-256 (64 hex digits) of a migration script. The canonical form hashes the script with its
/// line endings made LF, so a checkout with CRLF endings keeps the same checksum.
/// </summary>
public static class ExtensionMigrationChecksum
{
    public static string ComputeCanonical(byte[] sqlScript) => Hash(WithLineEndings(sqlScript, crlf: false));

    /// <summary>
    /// Also accepts the older checksums, taken over the bytes as they were (LF or CRLF endings).
    /// </summary>
    public static bool IsCanonicalOrLegacyLineEndingChecksum(string applied, byte[] content)
        => new[] { ComputeCanonical(content), Hash(WithLineEndings(content, crlf: true)), Hash(content) }
            .Contains(applied?.Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Works on the bytes: CR and LF never occur inside a UTF-8 multi-byte sequence.
    /// </summary>
    private static byte[] WithLineEndings(byte[] content, bool crlf)
    {
        var result = new List<byte>(content.Length);
        for (var i = 0; i < content.Length; i++)
        {
            if (content[i] == '\r' && i + 1 < content.Length && content[i + 1] == '\n')
                continue;
            if (content[i] is (byte)'\r' or (byte)'\n')
            {
                if (crlf)
                    result.Add((byte)'\r');
                result.Add((byte)'\n');
            }
            else
            {
                result.Add(content[i]);
            }
        }
        return result.ToArray();
    }

    private static string Hash(byte[] content) => Convert.ToHexString(SHA256.HashData(content));
}
