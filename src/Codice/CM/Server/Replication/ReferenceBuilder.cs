/*
 * Builds database reference rows for replicated objects, tagging each with the replication log
 * entry given at construction and keeping the incoming GUID.
 */
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server.Serialization.Replication;

namespace Codice.CM.Server.Replication
{
    internal class ReferenceBuilder
    {
        private RepId mRepId;
        private long mReplicationLogEntryId;

        internal ReferenceBuilder(RepId repId, long replicationLogEntryId)
        {
            mRepId = repId;
            mReplicationLogEntryId = replicationLogEntryId;
        }

        internal DataObjectBase CreateReference(ReplicatedObjectInfoPusher reference)
        {
            DataObjectBase dataReference = new DataObjectBase();

            dataReference.FIdReplicationLog = mReplicationLogEntryId;
            dataReference.GUID = reference.GUID;
            // An incoming ObjectId of -1 makes the builder request a fresh repository object id
            // for the bulk operation; any other value is reused unchanged.
            dataReference.ObjId = (reference.ObjectId == -1L) ?
                DataQueryFactory.Get().GetNextRepositoryObjectIdForBulkOperation(mRepId) :
                reference.ObjectId;

            return dataReference;
        }
    }
}
