namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Both sides deleted overlapping parts of the tree: nothing to resolve, only to report.
    /// </summary>
    public class DeleteDeleteWarning
    {
        public Difference SrcDelete { get; private set; }
        public Difference DstDelete { get; private set; }

        public DeleteDeleteWarning(Difference srcDelete, Difference dstDelete)
        {
            SrcDelete = srcDelete;
            DstDelete = dstDelete;
        }
    }
}
