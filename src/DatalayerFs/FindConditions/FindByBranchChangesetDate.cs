/*
 * Finds branches that hold at least one changeset whose date passes a test. It scans the
 * repository's changesets file once and keeps the branch id of each matching changeset.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    static class FindByBranchChangesetDate
    {
        internal static IFindCondition<BranchRow> Build(
            uint ipId,
            RepId repId,
            Func<long, bool> csetDateCondition,
            StorageFiles storageFiles)
        {
            IList<ChangesetRow> csets = ChangesetReader.Read(
                new FindByChangesetDateCondition(csetDateCondition),
                storageFiles.GetRepositoryChangesetsFile(ipId, repId));

            return new FindByBranchIds(GetBranchIds(csets));
        }

        /// <summary>
        /// Duplicates collapse, so changesets on branches 3, 3 and 7 give {3, 7}. No changesets
        /// give an empty set, and then no branch matches.
        /// </summary>
        static HashSet<int> GetBranchIds(IList<ChangesetRow> csets)
        {
            HashSet<int> brIds = new HashSet<int>();
            foreach (ChangesetRow cset in csets)
            {
                brIds.Add(cset.BranchId);
            }
            return brIds;
        }
    }
}
