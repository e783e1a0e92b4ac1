/*
 * Reads the database version stored in an info file. It returns -1 whenever the file is missing or
 * empty, has an info format newer than 1, or is shorter than the 14-byte minimum header.
 */
using System.IO;

using Codice.CM.Common.Serialization;

namespace DatalayerFs.Upgrades
{
    internal static class ReadDbVersion
    {
        internal static int FromInfoFile(LockedStorageFile lockedStorageFile)
        {
            if (!IsValidInfoFile(lockedStorageFile.FilePath))
                return -1;

            short fileVersion = lockedStorageFile.GetFsVersion();

            // Any format version up to 1 is read with the version 1 layout.
            if (fileVersion <= INFO_FILE_VERSION_1)
                return ReadDbVersionFromVersion1(lockedStorageFile);

            return -1;
        }

        static bool IsValidInfoFile(string filePath)
        {
            FileInfo repositoriesFileInfo = new FileInfo(filePath);
            return repositoriesFileInfo.Exists && repositoriesFileInfo.Length > 0;
        }

        static int ReadDbVersionFromVersion1(LockedStorageFile lockedStorageFile)
        {
            PlasticBinaryReader reader =
                lockedStorageFile.AcquireBinaryReaderForUpgrade(out long fileSizeBytes);
            try
            {
                if (fileSizeBytes < HEADER_SIZE_V1_MINIMUM)
                    return -1;

                return reader.ReadInt32();
            }
            finally
            {
                // The reader is released in finally, so it is handed back both after the early -1
                // return and after a failed read.
                lockedStorageFile.ReleaseReader(reader);
            }
        }

        const short INFO_FILE_VERSION_1 = 1;
        const long HEADER_SIZE_V1_MINIMUM = 14;
    }
}
