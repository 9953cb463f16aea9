using NorvaVel.Reports.Core.Models;

namespace NorvaVel.Reports.Core.Interfaces
{
    /// <summary>
    /// Provides operations for encrypting and decrypting values at rest.
    /// </summary>
    public interface IAtRestEncryptionService
    {
        /// <summary>
        /// Determines whether the supplied value uses the version 2 envelope format.
        /// </summary>
        /// <param name="value">The protected value to inspect.</param>
        /// <returns><see langword="true"/> if the value uses version 2 encryption.</returns>
        bool IsVersion2(string value);

        /// <summary>
        /// Encrypts plaintext using the version 2 at-rest envelope format.
        /// </summary>
        /// <param name="plaintext">The plaintext value to encrypt.</param>
        /// <param name="passphrase">The secret passphrase.</param>
        /// <param name="purpose">The logical purpose of the encrypted value.</param>
        /// <param name="context">The contextual key.</param>
        /// <returns>The encrypted version 2 envelope.</returns>
        string Encrypt(string plaintext, string passphrase, EncryptionPurpose purpose, string context);

        /// <summary>
        /// Decrypts a version 2 at-rest envelope.
        /// </summary>
        /// <param name="protectedValue">The encrypted version 2 envelope.</param>
        /// <param name="passphrase">The secret passphrase.</param>
        /// <param name="purpose">The expected purpose of the encrypted value.</param>
        /// <param name="context">The expected contextual key.</param>
        /// <returns>The decryption result.</returns>
        AtRestDecryptionResult Decrypt(string protectedValue, string passphrase, EncryptionPurpose purpose, string context);
    }
}
