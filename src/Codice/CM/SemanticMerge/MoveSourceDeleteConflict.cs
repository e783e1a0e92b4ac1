namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// One side moved a declaration out of a container that the other side deleted.
    /// </summary>
    public class MoveSourceDeleteConflict : Conflict, IKeepSrcDstResolution
    {
        /// <summary>
        /// True when the source moved and the destination deleted; false for the other way round.
        /// </summary>
        public bool IsMoveDelete
        {
            get { return SrcDiff.Type == DifferenceType.Moved; }
        }

        public MoveSourceDeleteConflict(Difference srcDiff, Difference dstDiff)
            : base(srcDiff, dstDiff)
        {
        }
    }
}
