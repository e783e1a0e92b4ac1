/*
 * Pairs a source and a destination difference into a conflict settled by keeping either side or by
 * renaming the destination, through the inherited rename resolution.
 */
namespace Codice.CM.Common.Merge
{
    [System.Serializable]
    public class EvilTwinConflict : RenameResolutionConflict
    {
        public EvilTwinConflict(Difference src, Difference dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        /// <summary>
        /// True only when the source difference is a DiffMoved rather than another difference type.
        /// </summary>
        public bool IsMovedEvilTwin
        {
            get { return mSrcDiff is DiffMoved; }
        }

        public override string GetUnlocalizedName()
        {
            return "EvilTwin";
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
