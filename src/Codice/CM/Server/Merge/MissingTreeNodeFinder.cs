/*
 * Finds which nodes of a source tree must be recreated in a target tree to give an item a chain of
 * parents there. On first use it builds, once, a parent-id cache and a node-by-item-id map of the
 * source tree. GetMissingNodes then walks from the item up through its parents until it meets one
 * that the target contains.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    public class MissingTreeNodeFinder
    {
        public MissingTreeNodeFinder(TreeNode fromTree)
        {
            mFromTree = fromTree;
        }

        public List<TreeNode> GetMissingNodes(
             TreeNode toTree,
             long itemId,
             out long commonNodeItemId)
        {
            TreeNodeFinder toFinder = new TreeNodeFinder(toTree);
            return GetMissingNodes(toFinder,
                itemId,
                out commonNodeItemId);
        }

        internal List<TreeNode> GetMissingNodes(
            TreeNodeFinder toNodeFinder,
            long itemId,
            out long commonNodeItemId)
        {
            // An item already in the target needs nothing, so the method returns null and reports
            // the item itself as the common node.
            if (toNodeFinder.ContainsItem(itemId))
            {
                commonNodeItemId = itemId;
                return null;
            }

            Initialized();

            List<TreeNode> missingSortedByChildrenToParents = new List<TreeNode>();
            commonNodeItemId = NULL_ITEM_ID;

            // An item unknown to the source tree yields an empty list with common id -1.
            if (!mFromNodesCache.ContainsKey(itemId))
                return missingSortedByChildrenToParents;

            object currentItemID = itemId;

            while (currentItemID != null)
            {
                missingSortedByChildrenToParents.Add(GetFromNodeByItemId(currentItemID));
                currentItemID = mFromParentItemCache.GetParentItemId(currentItemID);

                // If the walk reaches the source root without a match, the list is returned in
                // child-to-parent order with common id -1.
                if (currentItemID == null)
                    return missingSortedByChildrenToParents;

                if (toNodeFinder.ContainsItem(currentItemID))
                {
                    commonNodeItemId = (long)currentItemID;
                    // The walk collects nodes child first, so the list is reversed to run from the
                    // topmost missing folder to the item. Example: item c under b under a, with
                    // only a in the target, collects c and then b, and returns b, c with common id
                    // a.
                    missingSortedByChildrenToParents.Reverse();
                    return missingSortedByChildrenToParents;
                }
            }

            return missingSortedByChildrenToParents;
        }

        TreeNode GetFromNodeByItemId(object itemId)
        {
            TreeNode node;
            if (mFromNodesCache.TryGetValue(itemId, out node))
                return node;

            return null;
        }

        void Initialized()
        {
            if (mFromParentItemCache != null)
                return;

            mFromParentItemCache = ParentItemCache.BuildFilledParentItemCache(
                mFromTree,
                out mFromNodesCache);
        }

        const long NULL_ITEM_ID = -1;

        Dictionary<object, TreeNode> mFromNodesCache;
        ParentItemCache mFromParentItemCache;

        TreeNode mFromTree;
    }
}
