/*
 * Exposes the internal destination tree builder through a public class so tests can drive it
 * directly, forwarding each builder operation unchanged. The proxy also serves as the builder's
 * tree revision provider, passing revision tree requests on to the ITreeRevisionProvider it wraps.
 * Construction wires the builder to this proxy, so the builder only sees trees that the wrapped
 * provider returns.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    public class MergeDstTreeBuilderTestingProxy : IMergeTreeRevisionProvider
    {
        public MergeDstTreeBuilderTestingProxy(ITreeRevisionProvider treeProvider)
        {
            mTreeProvider = treeProvider;
            mBuilder = new MergeDstTreeBuilder(this);
        }

        public TreeNode BuildTreeToChange(TreeNode tree)
        {
            return mBuilder.BuildTreeToChange(tree);
        }

        public void ApplyChanges(TreeNode tree, TreeChangedNode changes)
        {
            mBuilder.ApplyChanges(tree, changes);
        }

        public void ApplyConflicts(TreeNode tree, IList solvedConflicts)
        {
            mBuilder.ApplyConflicts(tree, solvedConflicts);
        }

        /// <summary>
        /// Copies the warnings into a new list, so changes the caller makes to the result do not
        /// touch the builder's collection.
        /// </summary>
        public IList<PathInConflictWarning> GetPathsInConflicts()
        {
            List<PathInConflictWarning> result = new List<PathInConflictWarning>();
            mBuilder.PathInConflictWarnings.CopyTo(result);

            return result;
        }

        public IList<DiffChanged> GetAddDependencies()
        {
            return mBuilder.GetAddDependencies();
        }

        public void EnableMissingNodeRestorer(
            TreeNode ancestorTree, TreeNode srcTree)
        {
            mBuilder.EnableMissingNodeRestorer(ancestorTree, srcTree);
        }

        public void EnableDeletedRestorer(TreeNode dstTree)
        {
            mBuilder.EnableDeletedRestorer(dstTree);
        }

        public void EnableMovedNodeFinder(TreeNode ancestorTree)
        {
            mBuilder.EnableMovedNodeFinder(ancestorTree);
        }

        /// <summary>
        /// The item id is ignored; the whole tree for the revision is returned from the wrapped
        /// provider.
        /// </summary>
        public TreeNode GetTreeForRevision(RepId repId, long revId, long itemId)
        {
            return mTreeProvider.GetTreeForRevision(repId, revId);
        }

        MergeDstTreeBuilder mBuilder;
        ITreeRevisionProvider mTreeProvider;
    }
}
