/*
 * Decides whether a revision a client loaded, or one it copied from, differs from the head
 * revision of the same item in a target tree. It looks up the item's path first. If the node there
 * is a different item, it falls back to an item-id map built once, on first need, by walking the
 * tree.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Lock
{
    public class OutOfDateSearcher
    {
        public OutOfDateSearcher(TreeNode targetTree)
        {
            mTree = targetTree;
        }

        public bool IsOutOfDate(
            long itemId,
            long loadedRevId,
            long copiedRevId,
            string cmpath)
        {
            // -1 for both means no revision is known, so the item is not treated as out of date.
            if (loadedRevId == -1 && copiedRevId == -1)
                return false;

            RevisionInfo headRevision = SearchHeadRevision(itemId, cmpath);

            // An item missing from the target tree is not out of date. Example: head 10, loaded 7,
            // copied 10 gives false. Loaded 7 and copied -1 gives true.
            if (headRevision == null)
                return false;

            if (headRevision.Id == loadedRevId)
                return false;

            if (headRevision.Id == copiedRevId)
                return false;

            return true;
        }

        RevisionInfo SearchHeadRevision(long itemId, string cmpath)
        {
            TreeNode sameNode = TreeWalker.GetNodeForPath(cmpath, mTree);

            // A node at the same path counts only if it is the same item, since the path may now
            // hold a different item.
            if (IsSameNodeForItem(sameNode, itemId))
                return sameNode.RevInfo;

            if (!IsCacheInitialized())
                BuildCache(mTree);

            RevisionInfo result;
            if (mCache.TryGetValue(itemId, out result))
                return result;

            return null;
        }

        /// <summary>
        /// Depth-first walk using a stack. Children of a node without RevInfo are not visited. If
        /// an item id appears twice, the node visited last wins.
        /// </summary>
        void BuildCache(TreeNode tree)
        {
            mCache = new Dictionary<long, RevisionInfo>();

            Stack<TreeNode> pendingNodes = new Stack<TreeNode>();
            pendingNodes.Push(mTree);

            while(pendingNodes.Count > 0)
            {
                TreeNode iter = pendingNodes.Pop();
                if (iter.RevInfo != null)
                {
                    mCache[iter.RevInfo.ItemId] = iter.RevInfo;
                    if (iter.HasChildren)
                    {
                        foreach(TreeNode child in iter.Children)
                        {
                            pendingNodes.Push(child);
                        }
                    }
                }
            }
        }

        bool IsSameNodeForItem(TreeNode node, long itemId)
        {
            if (node == null)
                return false;

            if (node.RevInfo == null)
                return false;

            return node.RevInfo.ItemId == itemId;
        }

        bool IsCacheInitialized()
        {
            return mCache != null;
        }

        TreeNode mTree;

        /// <summary>
        /// Null until the first lookup that misses by path.
        /// </summary>
        Dictionary<long, RevisionInfo> mCache;
    }
}
