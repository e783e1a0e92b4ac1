/*
 * Reads data for requested objects, either into a DataPacketBuilder or as a list of
 * ObjectDataInfo, and checks which revisions, segments or directory children have data.
 */
using System.Security.Cryptography;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server;

namespace Codice.CM.Data
{
    public interface IBlobQuery
    {
        void ReadDataForObjects(
            RepId repId,
            IList<DataRequest> request,
            DataPacketBuilder packetBuilder);

        IList<ObjectDataInfo> GetDataForObjects(
            RepId repId,
            IList<DataRequest> request);

        bool ExistsDirectoryChildren(RepId repId, long objId);

        List<long> GetRevisionIdsWithData(
            RepId repId, ICollection<long> revIdsToCheck);

        /// <summary>
        /// Takes revision ids and segments and returns a HashSet of DataObjIdPlusSegment.
        /// </summary>
        HashSet<DataObjIdPlusSegment> GetExistingFileData(
            RepId repId, IList<long> revIds, IList<ulong> segments);

        bool IsAnyChangesetRevisionDataMissing(RepId repId, long csetId,
            List<RevisionInfo> revs);
    }
}
