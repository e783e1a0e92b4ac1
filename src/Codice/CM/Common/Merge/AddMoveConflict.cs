/*
 * Pairs a source and a destination difference into a conflict that the inherited rename resolution
 * settles by keeping either side or by renaming the destination.
 */
namespace Codice.CM.Common.Merge
{
    [System.Serializable]
    public class AddMoveConflict : RenameResolutionConflict
    {
        public AddMoveConflict(Difference src, Difference dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        /// <summary>
        /// True only when the destination difference is a DiffMoved instance.
        /// </summary>
        public bool IsAddMove
        {
            get { return mDstDiff is DiffMoved; }
        }

        public override string GetUnlocalizedName()
        {
            return "AddMove";
        }

        public Difference Src
        {
            get { return mSrcDiff; }
        }

        public Difference Dst
        {
            get { return mDstDiff; }
        }
    }
}
