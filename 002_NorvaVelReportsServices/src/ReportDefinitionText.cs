using System.IO;
using System.Text;

namespace NorvaVel.Reports.Services
{
    /// <summary>
    /// Decodes stored XtraReport definitions as UTF-8.
    /// </summary>
    public static class ReportDefinitionText
    {
        /// <summary>
        /// Setting throwOnInvalidBytes makes bad bytes raise an exception instead of being silently
        /// replaced with U+FFFD.
        /// </summary>
        private static readonly UTF8Encoding Utf8    =
            new UTF8Encoding( encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true );

        /// <summary>
        /// Decodes a stored definition as UTF-8 and throws for invalid byte sequences.
        /// </summary>
        public static string Decode( byte[] definition )
        {
            try
            {
                return Utf8.GetString( definition );
            }
            catch( DecoderFallbackException ex )
            {
                // This is rethrown as InvalidDataException so callers see a data error, with the
                // decoder exception kept as the inner exception.
                throw new InvalidDataException( "The saved report definition is not valid UTF-8.", ex );
            }
        }
    }
}
