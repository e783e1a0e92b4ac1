/*
 * Picks the blob storage backend from the connection's configuration and hands out that backend's
 * reader, writer or deleter for a repository. Each of the three getters calls GetBackend, which
 * builds a new backend every time. With no file-system blob settings the database backend is used;
 * otherwise a file-system backend bound to those settings is used.
 */
using Codice.CM.Common;

namespace Codice.CM.Data
{
    public class BlobStorageFactory
    {
        internal static IBlobStorageReader GetReader(
            DataConnection dataConn, RepId repId)
        {
            IBlobStorageBackend backend = GetBackend(dataConn.Config);
            return backend.GetReader(dataConn, repId);
        }

        internal static IBlobStorageWriter GetWriter(
            DataConnection dataConn, RepId repId)
        {
            IBlobStorageBackend backend = GetBackend(dataConn.Config);
            return backend.GetWriter(dataConn, repId);
        }

        internal static IBlobStorageDeleter GetDeleter(
            DataConnection dataConn, RepId repId)
        {
            IBlobStorageBackend backend = GetBackend(dataConn.Config);
            return backend.GetDeleter(dataConn, repId);
        }

        internal static IBlobStorageWriter GetDBWriter()
        {
            // This gives the database-backed writer whatever the configuration says. The database
            // backend's GetWriter returns its shared instance without looking at its arguments, so
            // null and RepId.Invalid are passed.
            return new DBBlobStorageBackend().GetWriter(null, RepId.Invalid);
        }

        static IBlobStorageBackend GetBackend(ConnectionConfig config)
        {
            FSBlobStorage settings = config.ConfigParams.GetBlobStorageSettings();

            if (settings == null)
                return new DBBlobStorageBackend();

            return new FileSystemBlobStorageBackend(settings);
        }
    }
}
