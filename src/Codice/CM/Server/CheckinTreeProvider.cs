/*
 * Serves changeset trees by revision id for one repository, caching every node of each tree it
 * fetches so that a later request for any revision inside an already loaded tree skips the
 * database query.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Data;

namespace Codice.CM.Server
{
    internal class CheckinTreeProvider :
        ITreeProvider
    {
        internal CheckinTreeProvider(RepId repId)
        {
            mRepId = repId;
            mCache = new Dictionary<long, TreeNode>();
        }

        public TreeNode GetTreeForRevision(long revId)
        {
            TreeNode result;
            // A hit returns the cached node, which may be a subtree of a tree fetched earlier for
            // a different revision.
            if (mCache.TryGetValue(revId, out result))
                return result;

            result = DataQueryFactory.Get().
                GetChangesetTreeForRevision(mRepId, revId);

            // A null tree is never cached, so asking for the same revision again repeats the
            // query.
            CacheTree(result);

            return result;
        }

        void CacheTree(TreeNode node)
        {
            if (node == null)
                return;

            // Xlink nodes are kept out of the cache, but their children are still walked and
            // cached.
            if (!XlinkTreeNode.IsXlinkNode(node))
                mCache[node.RevInfo.Id] = node;

            if (!node.HasChildren)
                return;

            foreach (TreeNode child in node.Children)
                CacheTree(child);
        }

        Dictionary<long, TreeNode> mCache;
        RepId mRepId;
    }
}
