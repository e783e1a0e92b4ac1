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
    /// Provided a RepId it retrieves all logical links between items (relationship between two items).
    /// Clones these links from remote into local DB.
    /// </summary>
    internal class LinksCloner
    {
        internal LinksCloner(IClonerQuery clonerQuery, ReplicatedObjects replicatedObjects, ICancelableProcess cancelableProcess)
        {
            mClonerQuery = clonerQuery;
            mReplicatedObjects = replicatedObjects;
            mCancelableProcess = cancelableProcess;
        }

        /// <summary>
        /// Fetches all links: LinkInfo and ReplicatedLinkRealization. From the remote side and serializes them into the provided PackageWriter.
        /// RecordCounters and updates the info totals. The totals will fill the provided ReplicatedDataInfo.
        /// </summary>
        /// <param name="repId">Represents the replication to replica.</param>
        /// <param name="writer">Where the links will be serialized.</param>
        /// <param name="info">The logical links summary info. Contains how many links are to be cloned. This summary will contain the totals.</param>
        internal void FetchLinks(RepId repId, PackageWriter writer, ReplicatedDataInfo info)
        {
            // Links are stored into the replicated objects before serializing so that their GUIDs
            // take part in the later integrity check; the same holds for link realizations below.
            List<LinkInfo> links = mClonerQuery.GetAllLinks(repId, mCancelableProcess);
            ReplicatedObjectBuilder.StoreReplicatedObjects<LinkInfo>(links, mReplicatedObjects);
            writer.SerializeLinks(links);
            // Each count is taken from the list that was just serialized, so the totals always
            // match what the package holds.
            info.CreatedLinks = links.Count;

            // Every query receives the cancelable process, so a cancel can stop the fetch between
            // any two of these three steps.
            List<ReplicatedLinkRealization> linkReals = mClonerQuery.GetAllLinkRealizations(repId, mCancelableProcess);
            ReplicatedObjectBuilder.StoreReplicatedObjects<ReplicatedLinkRealization>(linkReals, mReplicatedObjects);
            writer.SerializeLinkReals(linkReals);
            info.CreatedLinkReals = linkReals.Count;

            // Revision merges are only serialized and counted; they are never registered in the
            // replicated objects, so their GUIDs are not checked.
            List<ReplicatedRevisionMerge> revisionMerges = mClonerQuery.GetAllRevisionMerges(repId, mCancelableProcess);
            writer.SerializeRevisionMerges(revisionMerges);
            info.CreatedRevisionMerges = revisionMerges.Count;
        }

        IClonerQuery mClonerQuery;
        ReplicatedObjects mReplicatedObjects;
        ICancelableProcess mCancelableProcess;
    }
}
