/*
 * Declares encryption keyed by a string id over strings and MemoryStreams. Encrypt and Decrypt
 * each come in pairs with and without an EncryptionPurpose, for eight overloads in all.
 * GetSHA256Hash turns a string into a hash string.
 */
using NorvaVel.Reports.Core.Models;
using System.Security.Cryptography;

namespace NorvaVel.Reports.Core.Interfaces
{
    public interface IEncryptionServiceCBC
    {
        string Encrypt(string input, string id);

        string Encrypt(string input, string id, EncryptionPurpose purpose);

        string Decrypt(string input, string id);

        string Decrypt(string input, string id, EncryptionPurpose purpose);

        MemoryStream Encrypt(MemoryStream input, string id);

        MemoryStream Encrypt(MemoryStream input, string id, EncryptionPurpose purpose);

        MemoryStream Decrypt(MemoryStream input, string id);

        MemoryStream Decrypt(MemoryStream input, string id, EncryptionPurpose purpose);

        string GetSHA256Hash(string source);
    }
}
