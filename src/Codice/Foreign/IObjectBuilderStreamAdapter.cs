/*
 * Prepares a stream for an object header, and a SharpZipLib DeflaterOutputStream for the object
 * data.
 */
using System.IO;

using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace Codice.Foreign
{
    public interface IObjectBuilderStreamAdapter
    {
        Stream PrepareStreamForHeader(Stream stream);
        DeflaterOutputStream PrepareStreamForData(Stream stream);
    }
}
