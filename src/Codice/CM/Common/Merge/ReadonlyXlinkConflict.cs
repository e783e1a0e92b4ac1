namespace Codice.CM.Common.Merge
{
    /// <summary>
    /// A conflict on an xlink that cannot be written to. Either resolution leaves the merge result
    /// unchanged.
    /// </summary>
    [System.Serializable]
    public class ReadonlyXlinkConflict : KeepSrcDstResolutionConflict, IXlinkConflict
    {
        public ReadonlyXlinkConflict(DiffXlinkChanged src, DiffXlinkChanged dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        public override string GetUnlocalizedName()
        {
            return "XlinkConflict";
        }

        public override bool ResolutionChangesMergeResult()
        {
            return false;
        }

        public DiffXlinkChanged Src
        {
            get { return mSrcDiff as DiffXlinkChanged; }
        }

        public DiffXlinkChanged Dst
        {
            get { return mDstDiff as DiffXlinkChanged; }
        }
    }
}
