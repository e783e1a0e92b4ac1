/*
 * Keeps the storage-wide upgrade marker, version.dat under the fixed root, as a single 32-bit
 * integer.
 */
using System.IO;

namespace DatalayerFs.Upgrades
{
    internal static class JetVersion
    {
        internal static int Read(StorageFilePaths filePaths)
        {
            string path = filePaths.GetFixedRootFilePath(VERSION_FILE_NAME);
            // A missing marker reads as -1, which differs from CurrentDatabaseVersion.
            if (!File.Exists(path))
                return -1;

            using (FileStream fileStream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (BinaryReader br = new BinaryReader(fileStream))
            {
                return br.ReadInt32();
            }
        }

        internal static void Write(StorageFilePaths filePaths, int version)
        {
            string path = filePaths.GetFixedRootFilePath(VERSION_FILE_NAME);
            // OpenOrCreate does not truncate, so the write overwrites the first four bytes of an
            // existing file in place.
            using (FileStream fileStream = new FileStream(
                path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
            using (BinaryWriter writer = new BinaryWriter(fileStream))
            {
                writer.Write(version);
            }
        }

        const string VERSION_FILE_NAME = "version.dat";
    }
}
