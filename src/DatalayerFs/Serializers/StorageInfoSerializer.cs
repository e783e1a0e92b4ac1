using System.IO;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// The storage info file keeps the blob data file size the storage was created with.
    /// </summary>
    internal static class StorageInfoSerializer
    {
        internal static void WriteStorageInfo(long blobDataFileSize, string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(blobDataFileSize);
            }
        }

        internal static long ReadBlobDataSize(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                return reader.ReadInt64();
            }
        }
    }
}
