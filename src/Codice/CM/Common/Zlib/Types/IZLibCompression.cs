/*
 * zlib-style calls for the version, compression, compression at a set level, and decompression,
 * each returning a ZLibError.
 */
namespace Codice.CM.Common.Zlib.Types
{
    public interface IZLibCompression
    {
        string ZlibVersion();

        /// <summary>
        /// The length is passed by ref, so an implementation can write the produced size back to
        /// the caller.
        /// </summary>
        ZLibError Compress(
            byte[] dest,
            ref int destLength,
            byte[] source,
            int sourceLength);

        ZLibError Compress2(
            byte[] dest,
            ref int destLength,
            byte[] source,
            int sourceLength,
            ZLibCompressionLevel level);

        ZLibError Uncompress(
            byte[] dest,
            ref int destLen,
            byte[] source,
            int sourceLen);
    }
}
