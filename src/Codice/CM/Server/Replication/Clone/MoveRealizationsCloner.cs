using System.Collections.Generic;
using Codice.LogWrapper;
using Codice.Utils;
using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Data.Replication;
using Codice.CM.Server.Serialization.Replication;

namespace Codice.CM.Server.Replication.Clone
{
    /// <summary>
    /// Provided a RepId it provides ReplicatedMoveRealizations info. Clones these ReplicatedMoveRealizations into
    /// local DB.
    /// </summary>
    internal class MoveRealizationsCloner
    {
        internal MoveRealizationsCloner(IClonerQuery clonerQuery, ReplicatedObjects replicatedObjects, ICancelableProcess cancelableProcess)
        {
            mClonerQuery = clonerQuery;
            mReplicatedObjects = replicatedObjects;
            mCancelableProcess = cancelableProcess;
        }

        /// <summary>
        /// Fetches all ReplicatedMoveRealizationss. From the remote side and serializes them into the provided PackageWriter.
        /// RecordCounters and updates the info totals. The totals will fill the provided ReplicatedDataInfo.
        /// </summary>
        /// <param name="repId">Represents the replication to replica.</param>
        /// <param name="writer">Where the move realizations will be serialized.</param>
        /// <param name="info">The summary info. Contains how many move realizations are to be cloned. This summary will contain the totals.</param>
        internal void FetchMoveRealizations(RepId repId, PackageWriter writer, ReplicatedDataInfo info)
        {
            // The move realizations are registered before they are written, so that a missing or
            // duplicated GUID among them makes the integrity check fail.
            List<ReplicatedMoveRealization> moveReals = mClonerQuery.GetAllMoveRealizations(repId, mCancelableProcess);
            ReplicatedObjectBuilder.StoreReplicatedObjects<ReplicatedMoveRealization>(moveReals, mReplicatedObjects);
            writer.SerializeMoveReals(moveReals);
            // The total reported equals the number serialized; an empty list still writes a
            // section and sets the total to zero.
            info.CreatedMoveReals = moveReals.Count;
        }

        IClonerQuery mClonerQuery;
        ReplicatedObjects mReplicatedObjects;
        ICancelableProcess mCancelableProcess;
    }
}
