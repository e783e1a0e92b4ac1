/*
 * Pairs two changed-item differences into a conflict settled by keeping the source or the
 * destination; Src and Dst cast the stored diffs to DiffChanged and give null for other types.
 */
namespace Codice.CM.Common.Merge
{
    [System.Serializable]
    public class LoadedTwiceConflict : KeepSrcDstResolutionConflict
    {
        public LoadedTwiceConflict(DiffChanged src, DiffChanged dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        public override string GetUnlocalizedName()
        {
            return "LoadedTwice";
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
