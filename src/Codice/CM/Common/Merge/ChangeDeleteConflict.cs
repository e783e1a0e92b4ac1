/*
 * Pairs two changed-item differences into a conflict that is settled by keeping either the source
 * or the destination operation, through the inherited keep-source/keep-destination resolution.
 */
namespace Codice.CM.Common.Merge
{
    [System.Serializable]
    public class ChangeDeleteConflict : KeepSrcDstResolutionConflict
    {
        public ChangeDeleteConflict(DiffChanged src, DiffChanged dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        /// <summary>
        /// True unless the source difference's status is Deleted, which tells a change on the
        /// source apart from a delete on the source.
        /// </summary>
        public bool IsChangeDelete
        {
            get { return mSrcDiff.Status != Difference.DiffNodeStatus.Deleted; }
        }

        public override string GetUnlocalizedName()
        {
            return "ChangeDelete";
        }

        public DiffChanged Src
        {
            get { return mSrcDiff as DiffChanged; }
        }

        public DiffChanged Dst
        {
            get { return mDstDiff as DiffChanged; }
        }
    }
}
