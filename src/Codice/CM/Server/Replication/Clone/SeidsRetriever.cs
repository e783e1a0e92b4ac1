/*
 * Builds the replicated SEID list for a replication: every SEID from the query is paired with an
 * id from ISeidIdResolver and a user name from INameFromSeid.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data;
using Codice.CM.Data.Replication;

namespace Codice.CM.Server.Replication.Clone
{
    internal static class SeidsRetriever
    {
        internal static List<ReplicatedSEID> RetrieveSEIDs(
            RepId repId,
            ISeidIdResolver seidIdResolver,
            IRepositoryQuery repoQuery,
            INameFromSeid nameFromSeid,
            ISeidQuery seidQuery)
        {
            /* We get all the SEIDs and resolve the name of each one through
             * the provided name resolver.
             */
            List<SEID> seids = GetAllSeids(seidQuery);
            // Ids are matched to SEIDs by position, so the resolver must return at least one id
            // per SEID, in the same order.
            List<long> seidIds = seidIdResolver.ResolveSeidIds(repId, seids);
            List<ReplicatedSEID> replicatedSeids = new List<ReplicatedSEID>();
            for (int i = 0; i < seids.Count; i++)
            {
                SEID seid = seids[i];
                string userName = nameFromSeid.GetNameFromSeid(seid);
                replicatedSeids.Add(new ReplicatedSEID(seidIds[i], seid, userName));
            }

            return replicatedSeids;
        }

        static List<SEID> GetAllSeids(ISeidQuery seidQuery)
        {
            // The query returns a non-generic list; the foreach casts each element to SEID, and
            // any other element type throws an InvalidCastException.
            System.Collections.IList seidsReceived = seidQuery.GetAllSeid();
            List<SEID> seids = new List<SEID>(seidsReceived.Count);
            foreach (SEID seid in seidsReceived)
            {
                seids.Add(seid);
            }
            return seids;
        }
    }
}
