/*
 * Implements the blob query interface for the Azure server. Every IBlobQuery member throws a
 * NotSupportedException that names the member, so any caller reading object data through this
 * reader fails at the call instead of getting empty results.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data.SqlServer;
using Codice.CM.Server;

namespace Codice.CM.Data.SqlServerAzure
{
    internal class SqlServerAzureObjectDataReader : IBlobQuery
    {
        /// <summary>
        /// The reader holds no state, and the constructor does nothing.
        /// </summary>
        internal SqlServerAzureObjectDataReader()
        {
        }

        public bool ExistsDirectoryChildren(RepId repId, long objId)
        {
            throw new NotSupportedException(
                "ExistsDirectoryChildren is not available on the azure server");
        }

        public void ReadDataForObjects(
            RepId repId, IList<DataRequest> request, DataPacketBuilder packetBuilder)
        {
            throw new NotSupportedException(
                "ReadDataForObjects is not available on the azure server");
        }

        public IList<ObjectDataInfo> GetDataForObjects(
            RepId repId, IList<DataRequest> request)
        {
            throw new NotSupportedException(
                "GetDataForObjects is not available on the azure server");
        }

        public List<long> GetRevisionIdsWithData(
            RepId repId, ICollection<long> revIdsToCheck)
        {
            throw new NotSupportedException(
                "GetRevisionIdsWithData is not available on the azure server");
        }

        /// <summary>
        /// Like the other members, throws before looking at its arguments, so even empty revision
        /// or segment lists fail.
        /// </summary>
        public HashSet<DataObjIdPlusSegment> GetExistingFileData(
            RepId repId, IList<long> revIds, IList<ulong> segments)
        {
            throw new NotSupportedException(
                "GetExistingFileData is not available on the azure server");
        }

        public bool IsAnyChangesetRevisionDataMissing(RepId repId, long csetId, List<RevisionInfo> revs)
        {
            throw new NotSupportedException(
                "IsAnyChangesetRevisionDataMissing is not available on the azure server");
        }
    }
}
