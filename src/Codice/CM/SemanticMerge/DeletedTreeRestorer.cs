using System.Collections.Generic;

using Codice.Tree;
using Codice.CM.Client.Differences;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Returns deleted tree subsets (see AddItemAppliedDirectlyOverRighDeletedTree.
    /// Given a destination delete (or even two nested deletes), when applying a left
    /// item that needs to be applied over a right item inside the deletion, SemanticMerge
    /// asks for the deleted node to apply the changes over.
    /// 
    /// How do we get the right deleted item in a 4DMerge? We create a cache that contains
    /// the right item and its children:
    /// 
    /// ProcessDelete:
    /// 
    /// Deleted Right Node (10)
    ///     Node1 (11)
    ///         Node2 (12)
    ///         Node3 (13)
    ///
    /// Cache (10) ----> Deleted Right Node (10)
    ///                     Node1 (11)
    ///                         Node2 (12)
    ///                         Node3 (13)
    /// 
    /// Cache (11) ----> Deleted Right Node (10)
    ///                     Node1 (11)
    ///                         Node2 (12)
    ///                         Node3 (13)
    /// 
    /// Cache (12) ----> Deleted Right Node (10)
    ///                     Node1 (11)
    ///                         Node2 (12)
    ///                         Node3 (13)
    /// 
    /// Cache (13) ----> Deleted Right Node (10)
    ///                     Node1 (11)
    ///                         Node2 (12)
    ///                         Node3 (13)
    /// 
    /// It's easy now to match the deleted item to apply, by its item id.
    /// </summary>
    internal class DeletedTreeRestorer
    {
        /// <summary>
        /// Keeps whole deleted subtrees keyed by every id inside them, so an item applied over
        /// deleted content can find its deleted node.
        /// </summary>
        internal DeletedTreeRestorer(TreeNode tree)
        {
            mTree = tree;
        }

        internal void AddAppliedDeletedItem(
            object itemId)
        {
            // The id-to-node map of the whole tree is built on the first delete only.
            if (!IsInitialized())
                Initialize();

            // An item already stored, either directly or as a descendant of an earlier delete, is
            // skipped so nested deletes are not walked twice.
            if (IsDeletedItem(itemId))
                return;

            AddDeletedItem(itemId);
        }

        internal bool IsPreviouslyDeletedItem(object itemId)
        {
            return IsDeletedItem(itemId);
        }

        internal TreeNode GetPreviouslyDeleteTree(object itemId)
        {
            TreeNode deletedNode;
            if (mDeletedNodes.TryGetValue(itemId, out deletedNode))
                return deletedNode;

            // Callers must check IsPreviouslyDeletedItem first; an unknown id throws.
            throw new System.NotSupportedException("A deleted tree can only be asked for a "+
                "previously deleted item");
        }

        void AddDeletedItem(
            object itemId)
        {
            TreeNode itemNode;

            // Ids absent from the tree are ignored silently.
            if (!mNodesCache.TryGetValue(itemId, out itemNode))
                return;

            // Breadth-first walk registers the root and every descendant under its own id.
            Queue<TreeNode> processingQueue = new Queue<TreeNode>();
            processingQueue.Enqueue(itemNode);

            while (processingQueue.Count > 0)
            {
                TreeNode node = processingQueue.Dequeue();

                mDeletedNodes[node.Declaration.Id] = node;

                if (!node.HasChildren)
                    continue;

                foreach (TreeNode child in node.Children)
                {
                    processingQueue.Enqueue(child);
                }
            }
        }

        bool IsDeletedItem(object itemId)
        {
            return mDeletedNodes.ContainsKey(itemId);
        }

        bool IsInitialized()
        {
            return (mNodesCache != null);
        }

        void Initialize()
        {
            mNodesCache = ItemNodeCacheBuilder.BuildItemsCache(mTree);
        }

        TreeNode mTree;
        Dictionary<object, TreeNode> mNodesCache;
        Dictionary<object, TreeNode> mDeletedNodes =
            new Dictionary<object, TreeNode>();
    }
}
