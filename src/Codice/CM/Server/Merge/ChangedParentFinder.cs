/*
 * Finds the parent of any changed node in a tree by item id, using three lookup maps built lazily
 * on the first GetParent call: one for Deleted nodes, one for move sources and one for all other
 * changed nodes. The node's status at the time of each call decides which map is used, so callers
 * must look up or remove an entry before changing that node's status. UpdateParent and
 * RemoveParent keep the maps in step with edits to the tree. Before the first lookup they do
 * nothing, because the later build reads the tree as it is then.
 */
using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    internal class ChangedParentFinder
    {
        internal ChangedParentFinder(TreeChangedNode tree)
        {
            mTree = tree;
        }

        /// <summary>
        /// Throws when the item has no entry in the selected map; the tree root returns null.
        /// </summary>
        internal TreeChangedNode GetParent(TreeChangedNode chg)
        {
            if (!IsInitialized())
                Initialize();

            if (chg.Deleted)
                return GetDeletedParent(chg.ItemId);

            if (!chg.MovedSrc)
                return GetParent(chg.ItemId);

            return GetSourceParent(chg.ItemId);
        }

        internal void UpdateParent(TreeChangedNode node, TreeChangedNode parent)
        {
            if (!IsInitialized())
                return;

            if (node.Deleted)
            {
                mDelParentsByItemId[node.ItemId] = parent;
                return;
            }

            if (node.MovedSrc)
            {
                mSrcParentsByItemId[node.ItemId] = parent;
                return;
            }

            mParentsByItemId[node.ItemId] = parent;
        }

        internal void RemoveParent(TreeChangedNode node)
        {
            if (!IsInitialized())
                return;

            if (node.Deleted)
            {
                mDelParentsByItemId.Remove(node.ItemId);
                return;
            }

            if (node.MovedSrc)
            {
                mSrcParentsByItemId.Remove(node.ItemId);
                return;
            }

            mParentsByItemId.Remove(node.ItemId);
        }

        TreeChangedNode GetSourceParent(object itemId)
        {
            TreeChangedNode parent;
            if (mSrcParentsByItemId.TryGetValue(itemId, out parent))
                return parent;

            throw new System.Exception(string.Format(
                "The parent node for src {0} has not been found",
                itemId));
        }

        TreeChangedNode GetDeletedParent(object itemId)
        {
            TreeChangedNode parent;
            if (mDelParentsByItemId.TryGetValue(itemId, out parent))
                return parent;

            throw new System.Exception(string.Format(
                "The parent node for deleted {0} has not been found",
                itemId));
        }
    
        TreeChangedNode GetParent(object itemId)
        {
            TreeChangedNode parent;
            if (mParentsByItemId.TryGetValue(itemId, out parent))
                return parent;

            throw new System.Exception(string.Format(
                "The parent node for {0} has not been found",
                itemId));
        }

        bool IsInitialized()
        {
            return mParentsByItemId != null;
        }

        /// <summary>
        /// The root is stored with a null parent so upward walks end there. Move sources are
        /// recorded but not descended into, while every other changed node with children, Deleted
        /// ones included, is queued. Nodes that are not TreeChangedNode are skipped together with
        /// their subtrees. Dictionary.Add throws if the same item id appears twice in one map.
        /// </summary>
        void Initialize()
        {
            mParentsByItemId = new Dictionary<object, TreeChangedNode>();
            mSrcParentsByItemId = new Dictionary<object, TreeChangedNode>();
            mDelParentsByItemId = new Dictionary<object, TreeChangedNode>();

            mParentsByItemId.Add(mTree.ItemId, null);

            if (!mTree.HasChildren)
                return;

            Queue<TreeChangedNode> pendingNodes = new Queue<TreeChangedNode>();

            pendingNodes.Enqueue(mTree);

            while(pendingNodes.Count > 0)
            {
                TreeChangedNode node = pendingNodes.Dequeue();

                foreach(TreeNode child in node.Children)
                {
                    TreeChangedNode chgChild = child as TreeChangedNode;

                    if (chgChild == null)
                        continue;

                    if (chgChild.MovedSrc)
                    { 
                        mSrcParentsByItemId.Add(chgChild.ItemId, node);
                        continue;
                    }

                    if(chgChild.HasChildren)
                        pendingNodes.Enqueue(chgChild);

                    if (chgChild.Deleted)
                    {
                        mDelParentsByItemId.Add(chgChild.ItemId, node);
                        continue;
                    }

                    mParentsByItemId.Add(chgChild.ItemId, node);
                }
            }
        }

        TreeChangedNode mTree;

        /// <summary>
        /// Stays null until Initialize runs, so its presence marks the finder as built.
        /// </summary>
        Dictionary<object, TreeChangedNode> mParentsByItemId;
        Dictionary<object, TreeChangedNode> mSrcParentsByItemId;
        Dictionary<object, TreeChangedNode> mDelParentsByItemId;
    }
}
