/*
 * Declares string encryption with a caller-supplied pass, marked Obsolete so each use is flagged,
 * plus two string-splitting helpers.
 */
using System.Security.Cryptography;

namespace NorvaVel.Reports.Core.Interfaces
{
    public interface IEncryptionService
    {
        [Obsolete]
        string Encrypt(string input, string pass);
        [Obsolete]
        string Decrypt(string input, string pass);
        string PwSplit(string value);
        string CompanySplit(string value);
    }
}
