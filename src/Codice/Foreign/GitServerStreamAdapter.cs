/*
 * Stream adapter that leaves the object header uncompressed and deflates only the data, at
 * best-speed level with the zlib header kept. The data deflater wraps the same stream the header
 * was written to.
 */
using System.IO;

using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using ICSharpCode.SharpZipLib.Zip.Compression;

namespace Codice.Foreign
{
    public class GitServerStreamAdapter: IObjectBuilderStreamAdapter
    {
        public Stream PrepareStreamForHeader(Stream stream)
        {
            return stream;
        }

        public DeflaterOutputStream PrepareStreamForData(Stream stream)
        {
            return new DeflaterOutputStream(
                stream, new Deflater(Deflater.BEST_SPEED, false));
        }
    }
}
