/*
 * Writes one cached revision segment to disk. The target path is derived from the repository
 * folder, object id and segment, and the payload is written in the packet file format through a
 * binary writer; Write returns the path it used.
 */
using System.IO;

using Codice.CM.Common.Serialization;

namespace Codice.CM.PlasticCacheServer
{
    internal static class CacheFile
    {
        internal static string Write(
            string repFolder,
            long objId,
            short compression,
            ulong segment,
            bool bLastSegment,
            byte[] data,
            int dataSize)
        {
            string returnPath = CacheRevisionPath.GetFullPathToWrite(
                repFolder, objId, segment);

            WriteFile(returnPath, objId, compression, segment, bLastSegment, data, dataSize);

            return returnPath;
        }

        static void WriteFile(
            string path,
            long objId,
            short compression,
            ulong segment,
            bool bLastSegment,
            byte[] data,
            int dataSize)
        {
            using(FileStream fileStream = new FileStream(
                path, FileMode.OpenOrCreate, FileAccess.Write))
            {
                PlasticBinaryWriter writer = new PlasticBinaryWriter(fileStream);

                try
                {
                    PacketFileReader.WriteFile(
                        objId, compression, segment, bLastSegment, data, dataSize, writer);
                }
                finally
                {
                    // The writer is closed in a finally so it is released even if serialization
                    // throws; the using block then disposes the stream.
                    writer.Close();
                }
            }
        }
    }
}
