/*
 * Writes the object data carried in a DataPacket.
 */
using Codice.CM.Common.Serialization;

namespace Codice.CM.Server.Replication.Data
{
    public interface IReplicationDataWriter
    {
        void WriteObjectsData(DataPacket packet);
    }
}
