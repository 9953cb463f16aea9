/*
 * Compresses and decompresses a whole MemoryStream, returning a MemoryStream each way.
 */
namespace NorvaVel.Reports.Core.Interfaces
{
    public interface IStreamZipService
    {
        MemoryStream Compress(MemoryStream toCompress);
        MemoryStream Decompress(MemoryStream compressedStream);
    }
}
