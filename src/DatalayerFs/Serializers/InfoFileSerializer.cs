/*
 * Stores one info record after the LockedStorageFile header: the version and owner as ints, then
 * the data and licence strings. Read seeks past the header and Write replaces the whole content,
 * so both must keep this field order. Each Update method reads the record, changes one field and
 * writes all four fields back.
 */
using System.IO;

using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// The content of an info file (info.dat): the database version, free data, the owner and
    /// the licence text.
    /// </summary>
    public class InfoData
    {
        public int DbVersion;
        public string Data = string.Empty;
        public string License = string.Empty;
        public int OwnerId = -1;

        public InfoData(int dbVersion)
        {
            DbVersion = dbVersion;
        }
    }

    /// <summary>
    /// Reads and writes info files. The version is the first field after the header, where
    /// Upgrades/ReadDbVersion looks for it.
    /// </summary>
    public static class InfoFileSerializer
    {
        /// <summary>
        /// True only when the file exists and holds bytes past the header, so a file that has only
        /// its header counts as not written.
        /// </summary>
        public static bool IsInfoWritten(string path)
        {
            FileInfo fileInfo = new FileInfo(path);
            return fileInfo.Exists && fileInfo.Length > LockedStorageFile.DATA_OFFSET;
        }

        public static InfoData Read(LockedStorageFile file)
        {
            long length;
            PlasticBinaryReader reader = file.AcquireBinaryReader(out length);
            try
            {
                // Skip the header; the four fields follow in the order Write puts them.
                reader.Seek(LockedStorageFile.DATA_OFFSET, SeekOrigin.Begin);

                InfoData result = new InfoData(reader.ReadInt32());
                result.OwnerId = reader.ReadInt32();
                result.Data = reader.ReadString();
                result.License = reader.ReadString();
                return result;
            }
            finally
            {
                // The reader is handed back to the file even when a read fails part way.
                file.ReleaseReader(reader);
            }
        }

        public static void Write(InfoData info, LockedStorageFile file)
        {
            PlasticBinaryWriter writer = file.AcquireBinaryWriterForReset();
            try
            {
                writer.WriteInt32(info.DbVersion);
                writer.WriteInt32(info.OwnerId);
                // Null strings are written as empty ones, so the stored record always has both
                // strings present.
                writer.WriteString(info.Data ?? string.Empty);
                writer.WriteString(info.License ?? string.Empty);

                file.CommitForReset(writer, true);
            }
            catch
            {
                // On any failure the reset is rolled back before the exception is rethrown.
                file.RollbackForReset(writer);
                throw;
            }
        }

        public static void UpdateVersion(int dbVersion, LockedStorageFile file)
        {
            // Read-modify-write: the other three fields are carried over unchanged because Write
            // replaces all of them.
            InfoData info = Read(file);
            info.DbVersion = dbVersion;
            Write(info, file);
        }

        public static void UpdateData(string data, LockedStorageFile file)
        {
            InfoData info = Read(file);
            info.Data = data;
            Write(info, file);
        }

        public static void UpdateOwner(int ownerId, LockedStorageFile file)
        {
            InfoData info = Read(file);
            info.OwnerId = ownerId;
            Write(info, file);
        }

        public static void UpdateLicense(string license, LockedStorageFile file)
        {
            InfoData info = Read(file);
            info.License = license;
            Write(info, file);
        }
    }
}
