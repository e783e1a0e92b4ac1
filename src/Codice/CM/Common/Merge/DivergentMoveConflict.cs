/*
 * Pairs a source and a destination move difference into a keep-source or keep-destination
 * conflict; Src and Dst cast the stored diffs back to DiffMoved and give null for any other type.
 */
namespace Codice.CM.Common.Merge
{
    [System.Serializable]
    public class DivergentMoveConflict : KeepSrcDstResolutionConflict
    {
        public DivergentMoveConflict(DiffMoved src, DiffMoved dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        public override string GetUnlocalizedName()
        {
            return "DivergentMove";
        }

        public DiffMoved Src
        {
            get { return mSrcDiff as DiffMoved; }
        }

        public DiffMoved Dst
        {
            get { return mDstDiff as DiffMoved; }
        }
    }
}
