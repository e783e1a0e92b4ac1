/*
 * Keeps revision data blobs as files under a configured base path, one file for each object
 * segment. The backend makes a new FileSystemBlobStorage on each request; all of them share its
 * settings, and each gets a TransactionUsageUpdater for the connection. Every path lookup goes
 * through GetFile, which first refreshes the transaction's usage (throttled by the updater) and
 * then has FsBlobStorageFilePathCalculator build the path, creating any missing directories.
 * IsExternalData decides which data belongs in files: DataInDB data qualifies once its size
 * reaches the configured minimum.
 */
using System;
using System.IO;

using Codice.CM.Common;

namespace Codice.CM.Data
{
    class FileSystemBlobStorageBackend : IBlobStorageBackend
    {
        internal FileSystemBlobStorageBackend(FSBlobStorage settings)
        {
            mSettings = settings;
        }
        
        public IBlobStorageReader GetReader(DataConnection dataConn, RepId repId)
        {
            // no optimization for now - always new instance
            return new FileSystemBlobStorage(mSettings, repId,
                new TransactionUsageUpdater(dataConn));
        }

        public IBlobStorageWriter GetWriter(DataConnection dataConn, RepId repId)
        {
            // no optimization for now - always new instance
            return new FileSystemBlobStorage(mSettings, repId,
                new TransactionUsageUpdater(dataConn));
        }

        public IBlobStorageDeleter GetDeleter(DataConnection dataConn, RepId repId)
        {
            return new FileSystemBlobStorage(mSettings, repId,
                new TransactionUsageUpdater(dataConn));
        }

        /// <summary>
        /// Settings shared by every storage this backend creates.
        /// </summary>
        FSBlobStorage mSettings;
    }

    class FileSystemBlobStorage :
        IBlobStorageReader,
        IBlobStorageWriter,
        IBlobStorageDeleter
    {
        internal FileSystemBlobStorage(
            FSBlobStorage settings, RepId repId, TransactionUsageUpdater usageUpdater)
        {
            mSettings = settings;
            mRepId = repId;
            mUsageUpdater = usageUpdater;
        }

        /////////////////////////////////////////////////////////////////////////
        // methods for IBlobStorageReader
        /////////////////////////////////////////////////////////////////////////
        public byte[] ReadBlob(long objId, long segment)
        {
            string fileName = GetFile(objId, segment);

            // A missing file yields an empty array, which matches SaveBlob writing no file at all
            // for empty data.
            if (!File.Exists(fileName))
                return new byte[0];

            FileStream fs = null;

            try
            {
                fs = new FileStream(
                    fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                // The buffer is sized to the whole file. ReadAtLeast with throwOnEndOfStream set
                // to false stops without throwing if the stream ends first, and any unread tail of
                // the buffer stays zero.
                byte[] data = new byte[fs.Length];
                fs.ReadAtLeast(data, data.Length, false);
                return data;
            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }
        }

        public bool IsExternalData(RevisionDataType dataType)
        {
            return dataType == RevisionDataType.DataInExternalStorage;
        }

        /////////////////////////////////////////////////////////////////////////
        // methods for IBlobStorageWriter
        /////////////////////////////////////////////////////////////////////////
        public void SaveBlob(long objId, byte[] data, long segment)
        {
            // Null or empty data creates no file, so a later ReadBlob of this segment returns an
            // empty array.
            if (data == null || data.Length == 0)
                return;

            string fileName = GetFile(objId, segment);
            // FileMode.Create truncates an existing file, so saving the same object and segment
            // again replaces its contents.
            FileStream fs = new FileStream(fileName, FileMode.Create);
            
            try
            {
                fs.Write(data, 0, data.Length);
            }
            finally
            {
                fs.Close();
            }
        }

        public bool IsExternalData(ObjectData data)
        {
            // The size comes from GetDataSize, so data with an unset length and no buffer counts
            // as size 0.
            return IsExternalData(
                data.DataType, this.GetDataSize(data));
        }

        public bool IsExternalData(
            RevisionDataType dataType, int dataSize)
        {
            switch (dataType)
            {
                case RevisionDataType.DataInDB:
                    // Example: with MinSize 1024, a 1024-byte blob is external and a 1023-byte
                    // blob is not.
                    return dataSize >= mSettings.MinSize;
                case RevisionDataType.ArchivedData:
                case RevisionDataType.DirectoryChildren:
                    return false;
                case RevisionDataType.DataInExternalStorage:
                    return true;
                default:
                    // Any other data type is rejected rather than given a default answer.
                    throw new NotSupportedException(
                        "Not supported revision data type "
                        + dataType.ToString());
            }
        }

        public bool HasStorageExternalData
        {
            get { return true; }
        }

        /////////////////////////////////////////////////////////////////////////
        // methods for IBlobStorageDeleter
        /////////////////////////////////////////////////////////////////////////
        public void DeleteBlob(
            long objId, long segment, RevisionDataType dataType)
        {
            // Only DataInExternalStorage data has a file; other types return without touching the
            // disk. File.Delete doesn't throw when the file is already gone.
            if (!IsExternalData(dataType))
                return;

            string fileName = GetFile(objId, segment);
            File.Delete(fileName);
        }
        //////////////////////////////////////////////////////////////////////

        int GetDataSize(ObjectData data)
        {
            // A DataLen of -1 means the length is not set. In that case the buffer length is used,
            // or 0 when there is no buffer.
            if (data.DataLen != -1)
                return data.DataLen;

            if (data.Data != null)
                return data.Data.Length;

            return 0;
        }

        string GetFile(long objId, long segment)
        {
            // Every read, write and delete passes through here, so blob work keeps the current
            // transaction marked as in use. The updater limits how often that actually reaches the
            // database.
            mUsageUpdater.UpdateTransactionUsage();

            return FsBlobStorageFilePathCalculator.GetFilePath(
                mSettings.BasePath, mRepId, objId, segment);
        }

        FSBlobStorage mSettings;
        RepId mRepId;
        TransactionUsageUpdater mUsageUpdater;
    }

    /// <summary>
    /// Path layout: the base path, then rep followed by the repository id, then two directory
    /// levels built from the last four hex digits of the object id in reversed pairs, then a file
    /// named hexid-segment.
    /// </summary>
    public static class FsBlobStorageFilePathCalculator
    {
        public static string GetFilePath(string storagePath, RepId repId, long objId, long segment)
        {
            string repPath = GetRepositoryPath(storagePath, repId);
            // X4 gives upper-case hex padded to at least four digits, so 255 becomes 00FF and 6699
            // becomes 1A2B.
            string objid = objId.ToString("X4");

            string subdir = GetFileSubDirectoryPath(repPath, objid);

            string fileName = string.Format(
                "{0}-{1}",
                objid,
                segment);

            // Example: object 6699 with segment 0 gives rep…/B2/A1/1A2B-0, and object 255 with
            // segment 0 gives rep…/FF/00/00FF-0.
            return subdir + Path.DirectorySeparatorChar + fileName;
        }

        static string GetRepositoryPath(string storagePath, RepId repId)
        {
            string repPath = Path.Combine(
                storagePath, string.Format("rep{0}", repId));

            // The directory is created while the path is being computed, so even a read of a blob
            // that doesn't exist leaves the repository folder in place.
            if (!Directory.Exists(repPath))
                Directory.CreateDirectory(repPath);

            return repPath;
        }

        static string GetFileSubDirectoryPath(string repPath, string objid)
        {
            // The padding ensures at least four characters, so indexes tmp-3 through tmp are
            // valid. The last digits change most between consecutive ids, which spreads
            // neighbouring objects over different subdirectories.
            int tmp = objid.Length - 1;

            string subdirPath = repPath + Path.DirectorySeparatorChar +
                objid[tmp] +
                objid[tmp - 1] +
                Path.DirectorySeparatorChar +
                objid[tmp - 2] +
                objid[tmp - 3];

            if (!Directory.Exists(subdirPath))
                Directory.CreateDirectory(subdirPath);

            return subdirPath;
        }
    }
}
