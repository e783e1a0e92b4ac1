/*
 * Indexes a server node's children by item id so changed nodes can be paired with them. Each match
 * taken with GetChildForChanged, or dropped with RemovedChildForChanged, leaves the index. After
 * all changes have been handled, GetNodeChangedChildren therefore holds only the server children
 * that no change touched.
 */
using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Checkin
{
    class CheckinServerChildrenMatcher
    {
        CheckinServerChildrenMatcher()
        {
        }

        internal static CheckinServerChildrenMatcher Build(TreeNode serverNode)
        {
            CheckinServerChildrenMatcher result = new CheckinServerChildrenMatcher();

            if (serverNode == null || !serverNode.HasChildren)
                return result;

            foreach(TreeNode childNode in serverNode.Children)
            {
                // Dictionary.Add throws if two children share an item id.
                result.mChildrenByItem.Add(childNode.ItemId, childNode);
            }

            return result;
        }

        internal TreeNode GetChildForChanged(TreeChangedNode chgNode)
        {
            TreeNode child;

            if (!mChildrenByItem.TryGetValue(chgNode.ItemId, out child))
                return null;

            mChildrenByItem.Remove(chgNode.ItemId);
            return child;
        }

        internal void RemovedChildForChanged(TreeChangedNode chgNode)
        {
            mChildrenByItem.Remove(chgNode.ItemId);
        }

        /// <summary>
        /// Returns the dictionary's live value collection, so later removals show up in it.
        /// </summary>
        internal ICollection<TreeNode> GetNodeChangedChildren()
        {
            return mChildrenByItem.Values;
        }

        Dictionary<object, TreeNode> mChildrenByItem
            = new Dictionary<object, TreeNode>();
    }
}
