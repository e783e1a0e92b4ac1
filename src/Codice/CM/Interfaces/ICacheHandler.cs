/*
 * Returns one DataPacket with data for the given revision ids, data types and segments.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace Codice.CM.Interfaces
{
    public interface ICacheHandler
    {
        DataPacket GetObjectsData(
            RepositoryInfo repInfo,
            LongArray revIds,
            EnumDataType[] types,
            ULongArray segments);
    }
}
