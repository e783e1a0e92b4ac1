/*
 * Pairs a source and a destination move difference into a conflict settled by keeping one side;
 * Src and Dst cast back to DiffMoved and give null for any other type.
 */
namespace Codice.CM.Common.Merge
{
    [System.Serializable]
    public class CycleMoveConflict : KeepSrcDstResolutionConflict
    {
        public CycleMoveConflict(DiffMoved src, DiffMoved dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        public override string GetUnlocalizedName()
        {
            return "CycleMove";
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
