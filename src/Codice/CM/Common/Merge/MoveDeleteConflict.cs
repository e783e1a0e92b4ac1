/*
 * Pairs two differences into a keep-source or keep-destination conflict; IsMoveDelete tells its
 * orientation by whether the source difference is a DiffMoved.
 */
namespace Codice.CM.Common.Merge
{
    [System.Serializable]
    public class MoveDeleteConflict : KeepSrcDstResolutionConflict
    {
        public MoveDeleteConflict(Difference src, Difference dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        public bool IsMoveDelete
        {
            // Anything other than a DiffMoved on the source, including null, gives false.
            get { return mSrcDiff is DiffMoved; }
        }

        public Difference Src
        {
            get { return mSrcDiff; }
        }

        public Difference Dst
        {
            get { return mDstDiff; }
        }

        public override string GetUnlocalizedName()
        {
            return "MoveDelete";
        }
    }
}
