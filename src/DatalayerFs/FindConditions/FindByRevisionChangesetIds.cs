/*
 * Matches revision rows whose changeset id is in a given set. The set is kept by reference, so if
 * the caller changes it later, matching changes too.
 */
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByRevisionChangesetIds : IFindCondition<RevisionRow>
    {
        bool IFindCondition<RevisionRow>.Matches(ref RevisionRow current)
        {
            return mTargetCsetIds.Contains(current.ChangesetId);
        }

        internal FindByRevisionChangesetIds(HashSet<int> changesetIds)
        {
            mTargetCsetIds = changesetIds;
        }

        private HashSet<int> mTargetCsetIds;
    }
}
