/*
 * Finds head changesets among the replicated changesets: those without a children entry and
 * without a merge link to a changeset inside the same set.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Server.Replication
{
    internal class HeadSearcher
    {
        internal HeadSearcher(ReplicationConnectionsData connections)
        {
            mConnections = connections;
        }

        internal IList<Guid> GetHeads()
        {
            IList<Guid> result = new List<Guid>();

            foreach (Guid cset in mConnections.Changesets.Keys)
            {
                if (!mConnections.Children.ContainsKey(cset) && !IsMerged(cset))
                    result.Add(cset);
            }

            return result;
        }

        /// <summary>
        /// A merge link whose destination lies outside the replicated set does not count, so such a
        /// changeset can still be a head.
        /// </summary>
        bool IsMerged(Guid cset)
        {
            List<MergeLink> links;
            if (!mConnections.LinksFrom.TryGetValue(cset, out links))
                return false;

            // The foreach casts each link to ReplicatedMergeLink and throws for any other
            // MergeLink type.
            foreach (ReplicatedMergeLink link in links)
            {
                if (mConnections.Changesets.ContainsKey(link.DstCsetGUID))
                    return true;
            }

            return false;
        }

        ReplicationConnectionsData mConnections;
    }
}
