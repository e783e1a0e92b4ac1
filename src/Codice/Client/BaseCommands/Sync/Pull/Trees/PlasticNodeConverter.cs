/*
 * Rewrites change nodes into other change kinds through the change node builder, while keeping two
 * caller-supplied dictionaries consistent: the result-tree node for each change node and the Git
 * revision for each change node. When a conversion produces a new change object, its entries are
 * re-keyed onto that object and the entries of the removed node are dropped. Most conversions also
 * push the resulting revision info or xlink into the matching result-tree node, and some record it
 * in the loaded items checker. Conversions that look up a result node throw when none is
 * registered for the change node.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;
using Codice.CM.Common.Tree;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    public class PlasticNodeConverter
    {
        internal TreeMovedNode ConvertDeletedPlusCopiedToMoved(
            TreeChangedNode deleted, TreeChangedNode copied)
        {
            // The result node is fetched before conversion because the entry is still keyed by the
            // copied node until UpdateCaches moves it to the moved node.
            TreeNode resultCopied = GetResultNode(copied);

            TreeMovedNode movedDst = mChgNodeBuilder.ConvertDeletedPlusCopiedToMoved(
                deleted, copied);

            resultCopied.UpdateRevisionInfo(movedDst.RevInfo);

            UpdateCaches(deleted, copied, movedDst);

            return movedDst;
        }

        internal TreeMovedNode ConvertDeletedPlusAddedToMoved(
            TreeChangedNode deleted, TreeChangedNode added)
        {
            TreeNode resultAdded = GetResultNode(added);

            // The move is marked as content-changed depending on whether the added node's Git
            // revision matches the deleted revision.
            TreeMovedNode movedDst = mChgNodeBuilder.ConvertDeletedPlusAddedToMoved(
                deleted, added, IsFileContentChanged(deleted, added));

            resultAdded.UpdateRevisionInfo(movedDst.RevInfo);

            mLoadedItemsChecker.AddLoadedItem(movedDst.RevInfo);
            UpdateCaches(deleted, added, movedDst);

            return movedDst;
        }

        internal void ConvertMovedToNormal(TreeMovedNode mvDst)
        {
            TreeChangedNode newChanged = mChgNodeBuilder.ConvertMovedToNormal(mvDst);

            // The move source is treated as removed, and the move destination's entries are
            // transferred to the new normal node.
            UpdateCaches(mvDst.GetSource(), mvDst, newChanged);
        }

        /// <summary>
        /// Example: for deleted D, added A and moved M, the entries for D are removed and A's Git
        /// revision and result node are re-keyed to M; if A had no entries, nothing is added for M.
        /// </summary>
        void UpdateCaches(
            TreeChangedNode removed,
            TreeChangedNode oldChg, TreeChangedNode newChg)
        {
            mGitRevisionByChgNode.Remove(removed);
            mResultNodeByChgNode.Remove(removed);

            string gitRevision;
            if (mGitRevisionByChgNode.TryGetValue(oldChg, out gitRevision))
            {
                mGitRevisionByChgNode.Remove(oldChg);
                mGitRevisionByChgNode[newChg] = gitRevision;
            }

            TreeNode resultNode;
            if (!mResultNodeByChgNode.TryGetValue(oldChg, out resultNode))
                return;

            mResultNodeByChgNode.Remove(oldChg);
            mResultNodeByChgNode[newChg] = resultNode;
        }

        internal void ConvertReusedRevisionAddedToNormalAdd(
            TreeChangedNode chgNode)
        {
            mChgNodeBuilder.ConvertReusedRevisionAddedToNormalAdd(
                chgNode);
        }

        internal void ConvertReusedRevisionAddedToCopied(
            TreeChangedNode chgNode)
        {
            TreeNode resultAdded = GetResultNode(chgNode);

            mChgNodeBuilder.ConvertReusedRevisionAddedToCopied(
                chgNode);

            // RevInfo is read after the builder call so the result node receives the converted
            // revision.
            resultAdded.UpdateRevisionInfo(chgNode.RevInfo);

            mLoadedItemsChecker.AddLoadedItem(chgNode.RevInfo);
        }

        internal void ConvertAddedToCopied(
            TreeChangedNode added, string gitAddedRevision,
            RevisionInfo copiedRevision)
        {
            TreeNode resultAdded = GetResultNode(added);

            // Directories never count as content-changed; a file counts as changed unless its Git
            // revision translates to the copied revision.
            bool contentChanged = !added.IsDirectory() &&
                !mSameRevisionChecker.IsSameRevision(
                    gitAddedRevision, copiedRevision);

            mChgNodeBuilder.ConvertAddedToCopied(
                added, copiedRevision, contentChanged);

            resultAdded.UpdateRevisionInfo(added.RevInfo);
        }

        internal void ConvertAddedXlinkToCopiedXlink(
            TreeChangedNode addedXlink, Xlink copiedXlink)
        {
            XlinkTreeNode resultXlink = GetResultNode(addedXlink) as XlinkTreeNode;

            // An added xlink must map to an xlink node in the result tree; otherwise
            // NotSupportedException is thrown.
            if (resultXlink == null)
                throw new System.NotSupportedException(string.Format(
                    "Result node for added xlink {0} is not an xlink.",
                    addedXlink.GetCmPath()));

            mChgNodeBuilder.ConvertAddedXlinkToCopiedXlink(addedXlink, copiedXlink);

            resultXlink.UpdateXlink(addedXlink.Xlink);
        }

        internal void ConvertChangedToReplaced(
            TreeChangedNode changed, RevisionInfo copiedRevision)
        {
            TreeNode resultChanged = GetResultNode(changed);

            mChgNodeBuilder.ConvertChangedToReplaced(
                changed, copiedRevision);

            resultChanged.UpdateRevisionInfo(changed.RevInfo);
        }

        TreeNode GetResultNode(TreeChangedNode chg)
        {
            TreeNode result;
            if (!mResultNodeByChgNode.TryGetValue(chg, out result))
                throw new System.Exception(
                    string.Format("{0} not found on result tree.", chg.GetCmPath()));
            return result;
        }

        /// <summary>
        /// A directory is never content-changed, while a file without a recorded Git revision is
        /// always treated as changed.
        /// </summary>
        bool IsFileContentChanged(
            TreeChangedNode deleted, TreeChangedNode added)
        {
            if (added.IsDirectory())
                return false;

            string gitAddedRevision;
            if (!mGitRevisionByChgNode.TryGetValue(added, out gitAddedRevision))
                return true;

            return !mSameRevisionChecker.IsSameRevision(
                gitAddedRevision, deleted.RevInfo);
        }

        /// <summary>
        /// The dictionaries are stored without copying, so any other holder of the same instances
        /// sees the entries re-keyed here.
        /// </summary>
        public PlasticNodeConverter(
            Dictionary<TreeChangedNode, TreeNode> resultNodeByChgNode,
            Dictionary<TreeChangedNode, string> gitRevisionByChgNode,
            GitChgNodeBuilder chgNodeBuilder,
            GitSameRevisionChecker sameRevisionChecker,
            PlasticLoadedItemsChecker loadedItemsChecker)
        {
            mResultNodeByChgNode = resultNodeByChgNode;
            mGitRevisionByChgNode = gitRevisionByChgNode;
            mChgNodeBuilder = chgNodeBuilder;
            mSameRevisionChecker = sameRevisionChecker;
            mLoadedItemsChecker = loadedItemsChecker;
        }

        readonly Dictionary<TreeChangedNode, TreeNode> mResultNodeByChgNode;
        readonly Dictionary<TreeChangedNode, string> mGitRevisionByChgNode;

        readonly GitChgNodeBuilder mChgNodeBuilder;
        readonly GitSameRevisionChecker mSameRevisionChecker;
        readonly PlasticLoadedItemsChecker mLoadedItemsChecker;
    }
}
