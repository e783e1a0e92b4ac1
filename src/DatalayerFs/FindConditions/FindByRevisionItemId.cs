using System;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions {

    /*
     * Predicate = attribute by RevisionItemId
     * The condition can opionally bypass the private shelved workspace revisions.
     **/
    internal class FindByRevisionItemId : IFindCondition<RevisionRow>
    {
        internal FindByRevisionItemId(int itemId, bool bIncludeShelves)
        {
            mTargetItemId = itemId;
            mbIncludeShelves = bIncludeShelves;
        }

        /// <summary>
        /// A negative ChangesetId marks a shelved or private revision; those are skipped unless
        /// shelves were asked for.
        /// </summary>
        bool IFindCondition<RevisionRow>.Matches(ref RevisionRow current)
        {
            // ignore already deleted or not visible revisions
            if (!mbIncludeShelves && current.ChangesetId < 0)
                return false; // -1 is possible when an include shelves query is done

            // When shelves are included, every changeset value is accepted and only the item
            // decides.
            return (current.ItemId == mTargetItemId);
        }

        int mTargetItemId;
        bool mbIncludeShelves;
    }
}
