/*
 * Supplies the source-side choices to the shared intermediate tree builder: a directory conflict
 * undoes the source difference, and a writable xlink change is undone on the source side unless
 * the merge is a copy merge.
 */
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    internal class MergeIntermediateSourceTreeBuilder : MergeIntermediateTreeBuilder
    {
        internal MergeIntermediateSourceTreeBuilder(
            IMergeTreeRevisionProvider treeProvider,
            IIdGenerator idGenerator,
            TreeNode ancestor,
            long resultChangeset)
            : base(treeProvider, idGenerator, ancestor, resultChangeset)
        {
        }

        protected override void UndoWritableXlinkChange(
            TreeNode tree,
            WritableXlinkConflict writableXlinkConflict)
        {
            // A copy merge leaves the source tree as it is.
            if (writableXlinkConflict.IsCopyMerge)
                return;

            UndoXlinkChange(tree, writableXlinkConflict.Src);
        }

        protected override Difference GetDifferenceToUndo(DirectoryConflict dirConflict)
        {
            return dirConflict.SrcDiff;
        }
    }
}
