namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Both sides added, or moved in, a different declaration with the same name at the same
    /// place.
    /// </summary>
    public class EvilTwinConflict : Conflict,
        IKeepSrcDstResolution, IKeepBothResolution, IRenameResolution
    {
        public EvilTwinConflict(Difference srcDiff, Difference dstDiff)
            : base(srcDiff, dstDiff)
        {
        }

        public void KeepBoth()
        {
            Resolve(null, SrcDiff, null, DstDiff);
        }

        public void RenameSource(string newName)
        {
            Difference renamed = CreateRenamedDifference(SrcDiff, newName);

            Resolve(null, renamed, SrcDiff, renamed);
        }
    }
}
