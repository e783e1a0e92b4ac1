/*
 * Serves a file in segments: it returns up to size bytes from offset, flags the final segment, and
 * deletes the file once that segment has been read. A call with size 1 and offset 0 instead
 * returns the file length as the eight bytes from BitConverter.
 */
using System;
using System.IO;

using Codice.CM.Common.Serialization;

namespace Codice.CM.Server.Replication
{
    static class FilePackageReader
    {
        internal static byte[] Read(
            string fileName, long offset, int size, ref bool bIsLastSegment)
        {
            if (fileName == null)
                return null;

            if (!File.Exists(fileName))
                return null;

            if (size == 1 && offset == 0)
                return BitConverter.GetBytes(new FileInfo(fileName).Length);

            FileStream fs = null;

            try
            {
                fs = new FileStream(fileName, FileMode.Open);

                int targetSize = size;
                // For example, with length 100, offset 80 and size 50, 130 >= 100, so 20 bytes are
                // read, the segment is flagged as last, and the finally block deletes the file.
                if (size + offset >= (fs.Length))
                {
                    targetSize = (int)(fs.Length - offset);
                    bIsLastSegment = true;
                }

                fs.Position = offset;

                byte[] bytes = new byte[targetSize];
                fs.Read(bytes, 0, targetSize);

                return bytes;
            }
            finally
            {
                if (fs != null)
                    fs.Close();

                if (bIsLastSegment)
                    File.Delete(fileName);
            }
        }
    }
}
