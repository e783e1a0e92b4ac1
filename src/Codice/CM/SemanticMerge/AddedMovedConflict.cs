namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// One side added a declaration and the other moved or renamed another one to the same name
    /// at the same place.
    /// </summary>
    public class AddedMovedConflict : Conflict,
        IKeepSrcDstResolution, IKeepBothResolution, IRenameResolution
    {
        public AddedMovedConflict(Difference srcDiff, Difference dstDiff)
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
