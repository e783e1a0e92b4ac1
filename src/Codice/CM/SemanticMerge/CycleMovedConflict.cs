namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Each side moved a declaration under the other one, so applying both would make a cycle.
    /// </summary>
    public class CycleMovedConflict : Conflict, IKeepSrcDstResolution
    {
        public CycleMovedConflict(DiffMoved srcDiff, DiffMoved dstDiff)
            : base(srcDiff, dstDiff)
        {
        }
    }
}
