namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// One side added, changed or moved a declaration inside something the other side deleted.
    /// </summary>
    public class ChangeDeleteConflict : Conflict, IKeepSrcDstResolution
    {
        public ChangeDeleteConflict(Difference srcDiff, Difference dstDiff)
            : base(srcDiff, dstDiff)
        {
        }
    }
}
