/*
 * Stream adapter that deflates header and data as one stream. PrepareStreamForHeader wraps the
 * target in a best-speed deflater, and PrepareStreamForData returns that same wrapper. It must
 * therefore receive the stream returned by PrepareStreamForHeader; any other stream makes the cast
 * throw InvalidCastException.
 */
using System.IO;

using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using ICSharpCode.SharpZipLib.Zip.Compression;

namespace Codice.Foreign
{
    public class GitSyncStreamAdapter : IObjectBuilderStreamAdapter
    {
        public Stream PrepareStreamForHeader(Stream stream)
        {
            return new DeflaterOutputStream(
                stream, new Deflater(Deflater.BEST_SPEED, false));
        }

        public DeflaterOutputStream PrepareStreamForData(Stream stream)
        {
            return (DeflaterOutputStream)stream;
        }
    }
}
