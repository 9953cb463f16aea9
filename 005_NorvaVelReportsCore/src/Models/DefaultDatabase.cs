/*
 * Models for the outcome of decrypting a stored value and for the timeout applied to database
 * commands.
 */
using System.Data.Common;

namespace NorvaVel.Reports.Core.Models
{
    // Outcome of decrypting an at-rest protected value.
    public sealed class AtRestDecryptionResult
    {
        /// <summary>
        /// The constructor is private, so results come only from Success or Failure.
        /// </summary>
        private AtRestDecryptionResult(bool succeeded, string plaintext, bool wasLegacy)
        {
            Succeeded = succeeded;
            Plaintext = plaintext;
            WasLegacy = wasLegacy;
        }

        public bool Succeeded { get; }

        public string Plaintext { get; }

        public bool WasLegacy { get; }

        public static AtRestDecryptionResult Success(string plaintext, bool wasLegacy = false)
        {
            return new AtRestDecryptionResult(true, plaintext, wasLegacy);
        }

        public static AtRestDecryptionResult Failure(bool wasLegacy = false)
        {
            // A failed result always has null Plaintext.
            return new AtRestDecryptionResult(false, null, wasLegacy);
        }
    }

    public class DatabaseOptions
    {
        /// <summary>
        /// Defaults to 30 seconds when configuration gives no value.
        /// </summary>
        public int CommandTimeoutSeconds { get; set; } = 30;
    }
}
