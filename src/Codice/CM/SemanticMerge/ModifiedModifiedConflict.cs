using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Both sides changed the same declaration in different ways.
    /// </summary>
    public class ModifiedModifiedConflict : Conflict, IKeepSrcDstResolution, IMergeResolution
    {
        public ModifiedModifiedConflict(Difference srcDiff, Difference dstDiff)
            : base(srcDiff, dstDiff)
        {
        }

        /// <summary>
        /// The destination declaration is replaced by one holding the merged text.
        /// </summary>
        public void Merge(string declarationText)
        {
            DiffChanged dstChanged = (DiffChanged)DstDiff;

            Declaration merged = DeclarationCloner.Clone(dstChanged.Declaration);
            merged.SetTextFromMergeResolution(declarationText);

            Resolve(
                DstDiff,
                DiffResult.CreateDiffChanged(
                    merged, dstChanged.ParentId, dstChanged.Position,
                    dstChanged.BaseDeclaration),
                null,
                null);
        }
    }
}
