/*
 * Database blob backend, chosen by the factory when no file-system blob settings are configured.
 * Revision data stays in the database, so this storage never reports data as external and has no
 * blob files to read, write or delete. Each backend instance owns one DBBlobStorage and returns it
 * from all three getters, whatever connection and repository are passed.
 */
using Codice.CM.Common;

namespace Codice.CM.Data
{
    class DBBlobStorageBackend : IBlobStorageBackend
    {
        public IBlobStorageReader GetReader(DataConnection dataConn, RepId repId)
        {
            return mInstance;
        }

        public IBlobStorageWriter GetWriter(DataConnection dataConn, RepId repId)
        {
            return mInstance;
        }

        public IBlobStorageDeleter GetDeleter(DataConnection dataConn, RepId repId)
        {
            return mInstance;
        }

        /// <summary>
        /// DBBlobStorage has no fields, so this one object serves every repository and connection.
        /// </summary>
        DBBlobStorage mInstance = new DBBlobStorage();
    }

    // this one just returns the internal data, not from blob storage
    class DBBlobStorage :
        IBlobStorageReader,
        IBlobStorageWriter,
        IBlobStorageDeleter
    {
        /////////////////////////////////////////////////////////////////////////
        // methods for IBlobStorageReader
        /////////////////////////////////////////////////////////////////////////
        public byte[] ReadBlob(long objId, long segment)
        {
            // With data kept in the database, IsExternalData never answers true and there is no
            // file to read. For that reason this method, SaveBlob and DeleteBlob all throw.
            throw new System.NotImplementedException(
                "DbBlobStorage: The server shouldn't call this code");
        }

        public bool IsExternalData(RevisionDataType dataType)
        {
            // A revision marked as stored externally can't be served when no file storage settings
            // are configured, so it fails with this error code instead of being treated as
            // database data.
            if (dataType == RevisionDataType.DataInExternalStorage)
                throw new CmException("MISSING_EXTERNAL_STORAGE_CONFIGURATION");

            return false;
        }

        /////////////////////////////////////////////////////////////////////////
        // methods for IBlobStorageWriter
        /////////////////////////////////////////////////////////////////////////
        public void SaveBlob(long objId, byte[] data, long segment)
        {
            throw new System.NotImplementedException(
                "DbBlobStorage: The server shouldn't call this code");
        }

        public bool IsExternalData(ObjectData data)
        {
            return false;
        }

        public bool IsExternalData(RevisionDataType dataType, int dataSize)
        {
            return false;
        }

        public bool HasStorageExternalData
        {
            get { return false; }
        }

        /////////////////////////////////////////////////////////////////////////
        // methods for IBlobStorageDeleter
        /////////////////////////////////////////////////////////////////////////
        public void DeleteBlob(
            long objId, long segment, RevisionDataType dataType)
        {
            throw new System.NotImplementedException(
                "DbBlobStorage: The server shouldn't call this code");
        }
    }
}
