/*
 * Reads revision data from the local repository for a push and refuses to return a packet if any
 * revision with content could not be read. The set of revision ids with nonzero size is built once
 * from the constructor's list. Each read then gathers data under the local call context and checks
 * the unsolved requests against that set.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;
using Codice.Utils;

namespace Codice.CM.Server.Replication.Data
{
    internal class PushLocalDataReader : IReplicationDataReader
    {
        internal PushLocalDataReader(
            RepId repId, string brName, LocalCallContext localCallContext,
            IDataPacketDecryptor decryptor, IDataPacketEncryptor encryptor,
            List<RevisionInfo> revInfos)
        {
            mRepId = repId;
            mLocalCallContext = localCallContext;
            mDecryptor = decryptor;
            mEncryptor = encryptor;
            mBrName = brName;
            mNotEmptyRevIds = GetNotEmptyRevisionIds(revInfos);
        }

        public DataPacket GetObjectData(long revId, ulong segment)
        {
            return DoGetObjectsData(new[] { revId }, new[] { segment });
        }

        public DataPacket GetObjectsData(List<long> revIds)
        {
            return DoGetObjectsData(
                revIds.ToArray(), ArrayBuilder.BuildArray<ulong>(revIds.Count, 0));
        }

        DataPacket DoGetObjectsData(long[] revIds, ulong[] segments)
        {
            mLocalCallContext.Set();

            EnumDataType[] dataType = ArrayBuilder.BuildArray<EnumDataType>(
                revIds.Length, EnumDataType.enData);

            ObjectDataReader.ReaderResult result = ObjectDataReader.GetAllObjectsData(
                mRepId, revIds, dataType, segments, mDecryptor, mEncryptor);

            // Unsolved requests that touch only size-0 revisions are tolerated, and the packet is
            // returned as read.
            if (!AreRevisionWithDataUnsolved(result.Unsolved, mNotEmptyRevIds))
                return result.Packet;

            // The packet is released before throwing because the caller never receives it.
            if (result.Packet != null)
                result.Packet.ReleaseBuffer();

            // An empty branch name selects the error for pushing everything; otherwise the branch
            // name goes into the message.
            if (string.IsNullOrEmpty(mBrName))
                throw new CmException("PUSH_ALL_NOT_ALLOWED_WITH_MISSING_DATA");

            throw new CmException("PUSH_BR_NOT_ALLOWED_WITH_MISSING_DATA", mBrName);
        }

        static bool AreRevisionWithDataUnsolved(
            List<DataRequest> unsolved, HashSet<long> notEmptyRevIds)
        {
            if (unsolved.Count == 0)
                return false;

            // An empty set means every listed revision had size 0, so no unsolved request can
            // count as missing data.
            if (notEmptyRevIds.Count == 0)
                return false;

            foreach (DataRequest dataRequest in unsolved)
            {
                if (notEmptyRevIds.Contains(dataRequest.objId))
                    return true;
            }

            return false;
        }

        static HashSet<long> GetNotEmptyRevisionIds(List<RevisionInfo> revInfos)
        {
            HashSet<long> result = new HashSet<long>();

            foreach (RevisionInfo revInfo in revInfos)
            {
                // Example: sizes 0, 120 and 0 for ids 5, 6 and 7 keep only id 6.
                if (revInfo.Size != 0)
                    result.Add(revInfo.Id);
            }

            return result;
        }

        RepId mRepId;
        LocalCallContext mLocalCallContext;
        IDataPacketDecryptor mDecryptor;
        IDataPacketEncryptor mEncryptor;
        HashSet<long> mNotEmptyRevIds;
        string mBrName;
    }
}
