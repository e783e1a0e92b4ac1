/*
 * Creates a reader, a writer and a deleter for one repository over a DataConnection.
 */
using Codice.CM.Common;

namespace Codice.CM.Data
{
    public interface IBlobStorageBackend
    {
        IBlobStorageReader GetReader(DataConnection dataConn, RepId repId);
        IBlobStorageWriter GetWriter(DataConnection dataConn, RepId repId);
        IBlobStorageDeleter GetDeleter(DataConnection dataConn, RepId repId);
    }
}
