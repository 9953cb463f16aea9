/*
 * Gzip-compresses and decompresses whole in-memory buffers. Each call returns a new MemoryStream
 * positioned at zero that the caller owns, and Compress reads the full input whatever its
 * Position.
 */
using NorvaVel.Reports.Core.Interfaces;
using System.IO;
using System.IO.Compression;

namespace NorvaVel.Reports.Services
{
    public class StreamZipService : IStreamZipService
    {
        public MemoryStream Compress(MemoryStream toCompress)
        {
            using (var outStream = new MemoryStream(toCompress.ToArray()))
            {
                using (var compressedStream = new MemoryStream())
                {
                    // leaveOpen keeps compressedStream usable after the gzip stream is disposed,
                    // and that disposal writes the final block, so ToArray has to come after the
                    // inner using closes.
                    using (var gZipStream = new GZipStream(compressedStream, CompressionMode.Compress, true))
                    {
                        outStream.CopyTo(gZipStream);
                    }
                    return new MemoryStream(compressedStream.ToArray());
                }
            }
        }

        public MemoryStream Decompress(MemoryStream compressedStream)
        {
            // Reading starts at the input's current position, and leaveOpen leaves the caller's
            // stream undisposed.
            using (var gZipStream = new GZipStream(compressedStream, CompressionMode.Decompress, true))
            {
                using (var outputStream = new MemoryStream())
                {
                    gZipStream.CopyTo(outputStream);
                    outputStream.Position = 0;
                    return new MemoryStream(outputStream.ToArray());
                }
            }
        }
    }
}
