using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{

    /*
 *  Predicate = attribute by RevisionBr
 *  First, the Changesets that belong to the BranchIdCondition are retrieved,
 *  then each revision will be returned if it holds a Changeset Id that is inside the changeset resulted set 
 **/
    internal static class FindByRevisionBranch
    {
        internal static IFindCondition<RevisionRow> Build(uint orgId, RepId repId,
            Func<int, bool> brIdCondition, StorageFiles storageFiles)
        {
            // Only completed changesets count, so revisions of changesets still in progress are
            // not returned.
            IList<ChangesetRow> brCsets = ChangesetReader.Read(
                ChangesetFindConditionBuilder.AddCompletedCsetCondition(
                    new FindByChangesetBranchIdCondition(brIdCondition)),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId)
            );

            // Revisions are then matched by changeset id membership; no branch matching gives an
            // empty set and no results.
            return new FindByRevisionChangesetIds(GetChangesets(brCsets));
        }

        private static HashSet<int> GetChangesets(IList<ChangesetRow> brCsets)
        {
            HashSet<int> csets = new HashSet<int>();
            foreach (ChangesetRow cs in brCsets)
            {
                csets.Add(cs.ChangesetId);
            }

            return csets;
        }
    }
}
