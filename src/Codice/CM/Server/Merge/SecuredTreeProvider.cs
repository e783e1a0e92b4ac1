/*
 * Supplies merge trees by reading them through the IItemHandler given to the constructor, so each
 * tree lookup in a merge goes through that handler.
 */
using Codice.CM.Client.Differences.Merge;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;

namespace Codice.CM.Server.Merge
{
    internal class SecuredTreeProvider : MergeResolver.ITreeProvider, ITreeRevisionProvider
    {
        public SecuredTreeProvider(IItemHandler securedItemHandler)
        {
            mSecuredItemHandler = securedItemHandler;
        }

        /// <summary>
        /// Returns null for an unknown revision; otherwise fetches the recursive changeset tree for
        /// the revision's item in the revision's changeset.
        /// </summary>
        public TreeNode GetTreeForRevision(RepId repId, long revId)
        {
            RevisionInfo revInfo = mSecuredItemHandler.GetRevisionInfo(repId, revId);

            if (revInfo == null)
                return null;

            RevSpec revSpec = new RevSpec();
            revSpec.itemId = revInfo.ItemId;
            revSpec.changesetNumber = revInfo.Changeset;

            return mSecuredItemHandler.GetChangesetTreeForRevisionByRevSpec(
                repId, revSpec, TreeOptions.Recursive).Data;
        }

        /// <summary>
        /// Returns one recursive tree rooted at "/" per changeset id, in the order of csIds.
        /// </summary>
        public TreeNode[] GetTrees(RepId repId, long[] csIds)
        {
            TreeNode[] trees = new TreeNode[csIds.Length];

            for (int i = 0; i < csIds.Length; ++i)
            {
                trees[i] = mSecuredItemHandler.GetChangesetTree(
                    repId, csIds[i], "/", TreeOptions.Recursive).Data;
            }

            return trees;
        }

        readonly IItemHandler mSecuredItemHandler;
    }
}
