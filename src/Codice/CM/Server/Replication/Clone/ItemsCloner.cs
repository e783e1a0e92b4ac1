/*
 * Reads every item of a repository, records the items in the shared replicated object set, writes
 * them to the package and stores their count in the data info.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Server.Serialization.Replication;

using Codice.CM.Data.Replication;

namespace Codice.CM.Server.Replication.Clone
{
    internal class ItemsCloner
    {
        #pragma warning disable 618
        internal ItemsCloner(
            IClonerQuery clonerQuery,
            ReplicatedObjects replicatedObjects,
            ICancelableProcess cancelableProcess)
        {
            mClonerQuery = clonerQuery;
            mReplicatedObjects = replicatedObjects;
            mCancelableProcess = cancelableProcess;
        }

        internal void FetchItems(RepId repId, PackageWriter writer, ReplicatedDataInfo info)
        {
            // The cancelable process lets the query stop when the clone is cancelled.
            List<ItemInfo> items = mClonerQuery.GetAllItems(repId, mCancelableProcess);

            // Recording the items before they are serialized puts them in the set that the ACL,
            // SEID and guid steps read later.
            ReplicatedObjectBuilder.StoreReplicatedObjects(items, mReplicatedObjects);

            writer.SerializeItems(items);
            info.CreatedItems = items.Count;
        }

        IClonerQuery mClonerQuery;
        ReplicatedObjects mReplicatedObjects;
        ICancelableProcess mCancelableProcess;
    }
}
