using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{

    /*
 *  Predicate = attribute by RevisionDate
 *  
 *  First, the Changesets that belong to the DateCondition are retrieved.
 *  The IDs of these changesets are then retrieved.
 *  The revisions with the changeset IDs retrieved above then return.
 **/
    internal static class FindByRevisionDate
    {
        internal static IFindCondition<RevisionRow> Build(uint orgId, RepId repId,
            Func<long, bool> revDateCondition, StorageFiles storageFiles)
        {
            // Dates live on changesets, so the changeset file is scanned first; unlike the branch
            // filter, incomplete changesets are not excluded.
            List<ChangesetRow> csetRows = ChangesetReader.Read(
                new FindByChangesetDateCondition(revDateCondition),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId)
            );

            HashSet<int> csetIdSet = new HashSet<int>();

            foreach (ChangesetRow csetRow in csetRows)
            {
                csetIdSet.Add(csetRow.ChangesetId);
            }

            // A second full read of the revisions finds the rows of those changesets.
            List<RevisionRow> revRows = RevisionReader.Read(
                new FindByRevisionChangesetIds(csetIdSet),
                storageFiles.GetRepositoryRevisionsDataFile(orgId, repId)
            );

            HashSet<int> revIdSet = new HashSet<int>();

            foreach (RevisionRow revRow in revRows)
            {
                revIdSet.Add(revRow.Id);
            }

            // The result is reduced to revision ids, so the final scan becomes a simple set
            // lookup.
            return new FindByRevisionIds(revIdSet);
        }
    }
}
