/*
 * Returns revision data packets: either one segment of a single revision, or the data for several
 * revisions at once.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Serialization;

namespace Codice.CM.Server.Replication.Data
{
    public interface IReplicationDataReader
    {
        DataPacket GetObjectData(long revId, UInt64 segment);
        DataPacket GetObjectsData(List<long> revIds);
    }
}
