/*
 * Directory conflict over two xlink-change differences, resolved either by marking it resolved
 * with no operation or by setting an xlink difference to apply; it reports that its resolution
 * does not change the merge result.
 */
namespace Codice.CM.Common.Merge
{
    [System.Serializable]
    public class WritableXlinkConflict : DirectoryConflict, IXlinkConflict
    {
        public WritableXlinkConflict(DiffXlinkChanged src, DiffXlinkChanged dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        public override string GetUnlocalizedName()
        {
            return "WritableXlinkConflict";
        }

        public override bool ResolutionChangesMergeResult()
        {
            return false;
        }

        public bool IsCopyMerge
        {
            // A null destination difference is treated as a copy merge.
            get { return mDstDiff == null; }
        }

        public DiffXlinkChanged Src
        {
            get { return mSrcDiff as DiffXlinkChanged; }
        }

        public DiffXlinkChanged Dst
        {
            get { return mDstDiff as DiffXlinkChanged; }
        }

        public void MarkAsResolved()
        {
            bIsResolved = true;
        }

        public void SetResult(DiffXlinkChanged opToApply)
        {
            mOpToApply = opToApply;
            bIsResolved = true;
        }
    }
}
