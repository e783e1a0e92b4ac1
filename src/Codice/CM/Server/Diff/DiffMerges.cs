/*
 * Chooses where to read revision merges for a diff between two changesets. If the destination
 * changeset is the direct child of the source, merges are read for that changeset. If the
 * destination is its branch's head and the source is the changeset the branch started from, merges
 * are read for the destination branch. In any other case both ids stay -1 and GetMerges returns an
 * empty array.
 */
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Common.Merge;

namespace Codice.CM.Server.Diff
{
    internal class DiffMerges
    {
        internal DiffMerges(RepId repId, ChangesetInfo src, ChangesetInfo dst)
        {
            mRepId = repId;
            // For example, with src 10 and dst 11 whose parent is 10, merges are read for
            // changeset 11 alone.
            if (src.ChangesetId == dst.ParentId)
            {
                mChangesetId = dst.ChangesetId;
                return;
            }

            BranchInfo dstBranch = DataQueryFactory.Get().GetBranchInfo(repId, dst.BranchId);
            if (dstBranch == null)
                return;

            if (dstBranch.Changeset != dst.ChangesetId)
                return;

            System.Guid dstBranchGuid = DataQueryFactory.Get().
                GetGuidFromObjectId(repId, dst.BranchId, ObjectType.Branch);

            ChangesetInfo dstParentCset = DataQueryFactory.Get().
                GetParentChangesetForBranch(repId, dstBranchGuid);

            if (dstParentCset == null)
                return;

            if (src.ChangesetId != dstParentCset.ChangesetId)
                return;

            mBranchId = dst.BranchId;
        }

        internal RevisionMerge[] GetMerges()
        {
            if (mBranchId == -1 && mChangesetId == -1)
                return new RevisionMerge[0];

            if (mBranchId == -1)
                return DataQueryFactory.Get().GetRevisionMerges(mRepId, mChangesetId, ObjectType.ChangeSet);

            return DataQueryFactory.Get().GetRevisionMerges(mRepId, mBranchId, ObjectType.Branch);
        }

        RepId mRepId;

        long mBranchId = -1;
        long mChangesetId = -1;
    }
}
