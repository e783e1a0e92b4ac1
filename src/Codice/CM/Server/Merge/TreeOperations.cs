/*
 * Edits a merge tree in place through paths rooted at "/". Before anything under a directory
 * changes, ProcessNodeToModify swaps each node on that path for a changed node from
 * BuildChangedNode and can check out the last one, so edits land on those changed nodes.
 * BuildChangedNode gets its nodes from the INodeCreator and keeps them in mClonedNodesCache by
 * revision ItemId, so repeated calls for one item share an instance; removals and replacements
 * evict entries. Missing paths or items make the edit methods throw, while the query methods
 * answer false, -1 or null.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

using Codice.LogWrapper;

namespace Codice.CM.Server.Merge
{
    internal class TreeOperations
    {
        internal interface INodeCreator
        {
            TreeNode InstanceNode(TreeNode node);
        }

        internal TreeOperations(INodeCreator changedNodeCreator)
        {
            mClonedNodesCache = new Dictionary<long, TreeNode>();
            mChangedNodeCreator = changedNodeCreator;
        }

        internal static void ThrowPathNotFoundError(string path)
        {
            throw new Exception(string.Format("The node {0} was not found", path));
        }

        internal void AddNode(
            string path, int fsProtections, TreeNode node, TreeNode root)
        {
            // The parent directory is made modifiable and checked out before anything is attached.
            string parentDir = MergePathOperations.GetParent(path);
            TreeNode parent = ProcessNodeToModify(parentDir, root, true);

            string name = MergePathOperations.GetName(path);
            // Only a node whose name or protections differ is touched. Unless its name is empty,
            // it is first swapped for its changed node, so the node passed in keeps its old
            // values.
            if (NeedUpdateAddedNode(node, name, fsProtections))
            {
                if (node.Name != string.Empty)
                    node = BuildChangedNode(node);

                node.ItemFSProtection = fsProtections;
                node.Name = name;
            }

            AddChild(parent, node);
        }

        internal TreeNode AddNewNode(TreeNode parent, TreeChangedNode changed)
        {
            TreeNode newNode = mChangedNodeCreator.InstanceNode(changed);

            if (changed.CheckedOut)
                CheckoutNode(newNode);

            // The creator builds the node from the change. A same-named child of the parent is
            // replaced, and its children pass to the new node when it has any or when the change
            // is a copy.
            TreeNode existentChild = parent.GetChildByName(changed.Name);
            if (existentChild == null)
            {
                AddChild(parent, newNode);
                return newNode;
            }

            if (existentChild.HasChildren || changed.Copied)
                TreeNodeServer.SetChildren(newNode, existentChild, true);

            TreeNodeServer.ReplaceChildByReference(
                parent, newNode, existentChild);

            return newNode;
        }

        internal void AddChild(TreeNode parent, TreeNode child)
        {
            parent.AddChild(child);
        }

        internal void RemoveNode(string path, object itemId, TreeNode root)
        {
            string parentDir = MergePathOperations.GetParent(path);
            TreeNode parent = ProcessNodeToModify(parentDir, root, true);

            // -1 is the id GetItemLoadedOnPath reports for an unloaded path; with it, the child is
            // removed by name instead of by id.
            if (itemId.Equals(-1))
            {
                RemoveChild(parent, MergePathOperations.GetName(path));
                return;
            }

            RemoveChild(parent, itemId);
        }

        internal TreeNode RemoveChild(TreeNode parent, object itemId)
        {
            // FindNode throws when itemId is not a direct child, so parent.RemoveChild always
            // receives a node.
            TreeNode child = FindNode(parent, itemId, true);
            parent.RemoveChild(child);
            RemoveCachedNode(child);
            return child;
        }

        internal TreeNode RemoveChild(TreeNode parent, string name)
        {
            TreeNode child = parent.GetChildByName(name);
            if (child == null)
                throw new CmException("ITEM_NOT_FOUND_IN_TREE", new object[] { name });

            parent.RemoveChild(child);
            RemoveCachedNode(child);
            return child;
        }

        internal void ReplaceNode(string path,
            RevisionInfo newRevInfo, int newItemFSProtection, TreeNode root)
        {
            ReplaceNode(path, newRevInfo, null, newItemFSProtection, root);
        }

        internal void ReplaceNode(string path,
            Xlink newXlink, int newItemFSProtection, TreeNode root)
        {
            ReplaceNode(path, null, newXlink, newItemFSProtection, root);
        }

        internal void ReplaceNode(string path,
            RevisionInfo newRevInfo, Xlink newXlink, int newItemFSProtection, TreeNode root)
        {
            // Directory revisions are never replaced: a warning is logged and the tree stays as it
            // is.
            if (newRevInfo != null)
            {
                if (newRevInfo.Type == EnumRevisionType.enDirectory)
                {
                    mLog.WarnFormat("Directory revision can't be replaced (Item:{0}).", path);
                    return;
                }
            }

            TreeNode node = TreeWalker.GetNodeForPath(path, root);
            if (node == null)
                ThrowPathNotFoundError(path);

            // With neither a revision nor an xlink, the current revision is kept and only the
            // protections change.
            if (newRevInfo == null && newXlink == null)
                newRevInfo = node.RevInfo;

            // The replacement keeps the old name and, when there are any, the old children; an
            // xlink wraps it in an XlinkTreeNode.
            TreeNode newNode = new TreeNode(node.Name, newRevInfo, newItemFSProtection);

            if (newXlink != null)
                newNode = new XlinkTreeNode(newNode, newXlink);

            if (node.HasChildren)
                TreeNodeServer.SetChildren(newNode, node, true);

            string parentPath = MergePathOperations.GetParent(path);
            TreeNode parent = ProcessNodeToModify(parentPath, root, true);

            RemoveCachedNode(node);
            TreeNodeServer.ReplaceChildByReference(parent, newNode, node);
        }

        internal void MoveNode(
            string srcPath, string dstPath, object itemId, TreeNode root)
        {
            string parentSrcDir = MergePathOperations.GetParent(srcPath);
            string parentDstDir = MergePathOperations.GetParent(dstPath);

            // Both parent directories are made modifiable and checked out before the child moves.
            TreeNode srcParent = ProcessNodeToModify(parentSrcDir, root, true);
            TreeNode dstParent = ProcessNodeToModify(parentDstDir, root, true);

            // RemoveChild throws when itemId is not directly under the source parent. The moved
            // node is then that item's changed node, renamed to the destination's last segment.
            TreeNode child = RemoveChild(srcParent, itemId);
            child = BuildChangedNode(child);
            child.Name = MergePathOperations.GetName(dstPath);
            AddChild(dstParent, child);
        }

        internal bool IsPathLoaded(string path, TreeNode root)
        {
            return TreeWalker.GetNodeForPath(path, root) != null;
        }

        internal bool IsParentLoaded(string path, TreeNode root)
        {
            string parentPath = MergePathOperations.GetParent(path);
            return TreeWalker.GetNodeForPath(parentPath, root) != null;
        }

        internal bool IsRealItemNode(string path, object itemId, TreeNode root)
        {
            TreeNode node = TreeWalker.GetNodeForPath(path, root);

            if (node == null)
                return false;

            return node.ItemId.Equals(itemId);
        }

        internal object GetItemLoadedOnPath(string path, TreeNode root)
        {
            TreeNode node = TreeWalker.GetNodeForPath(path, root);

            if (node == null)
                return -1;

            return node.ItemId;
        }

        /// <summary>
        /// Scans only direct children, matching ItemId with Equals. bFailOnError chooses between
        /// throwing ITEM_NOT_FOUND_IN_TREE and returning null, including when the parent has no
        /// children.
        /// </summary>
        internal TreeNode FindNode(TreeNode parent, object itemId, bool bFailOnError)
        {
            if (!parent.HasChildren)
            {
                if (bFailOnError)
                    throw new CmException("ITEM_NOT_FOUND_IN_TREE", new object[] { itemId });

                return null;
            }

            foreach (TreeNode child in parent.Children)
                if (child.ItemId.Equals(itemId))
                    return child;

            if (bFailOnError)
                throw new CmException("ITEM_NOT_FOUND_IN_TREE", new object[] { itemId });

            return null;
        }

        /// <summary>
        /// Only changed nodes carry a checkout flag; other nodes are left untouched.
        /// </summary>
        internal void CheckoutNode(TreeNode node)
        {
            TreeChangedNode modifyNode = node as TreeChangedNode;
            if (modifyNode == null)
                return;

            modifyNode.CheckedOut = true;
        }

        internal bool IsCheckedOut(TreeNode node)
        {
            // A node counts as checked out only when it is a changed node with its CheckedOut flag set.
            TreeChangedNode changed = node as TreeChangedNode;
            if (changed != null)
                return changed.CheckedOut;
            return false;
        }

        /// <summary>
        /// Nodes without RevInfo are never cached, so each call gives a new instance. A cache hit
        /// is returned as it is, while a newly built node receives the original's children.
        /// </summary>
        internal TreeNode BuildChangedNode(TreeNode node)
        {
            bool canBeCached = node.RevInfo != null;
            if (canBeCached && mClonedNodesCache.ContainsKey(node.RevInfo.ItemId))
                return mClonedNodesCache[node.RevInfo.ItemId];

            TreeNode built = mChangedNodeCreator.InstanceNode(node);

            if (canBeCached)
                mClonedNodesCache.Add(node.RevInfo.ItemId, built);

            if (!node.HasChildren)
                return built;

            TreeNodeServer.SetChildren(built, node, true);
            return built;
        }

        /// <summary>
        /// Finds the direct child with the change's item id, throwing if it is absent, and returns
        /// that child's changed node without attaching it.
        /// </summary>
        public TreeNode BuildResultNode(TreeNode node, TreeChangedNode changed)
        {
            TreeNode result = FindNode(node, changed.ItemId, true);
            result = BuildChangedNode(result);

            if (changed.CheckedOut)
                CheckoutNode(result);

            return result;
        }

        /// <summary>
        /// Walks the path from root, replacing every node on it with its changed node so the
        /// returned node is reachable from root. For /a/b the split gives "", a, b; starting at
        /// index 1 skips the empty segment. Node a is replaced under root, then b under the new a,
        /// and only b may be checked out. "/" returns root unchanged.
        /// </summary>
        internal TreeNode ProcessNodeToModify(string path, TreeNode root, bool bCheckOut)
        {
            if (path == "/")
                return root;

            string[] split = path.Split('/');

            TreeNode node = root;
            for (int i = 1; i < split.Length; i++)
            {
                bool isLast = (i == (split.Length - 1));

                TreeNode child = node.GetChildByName(split[i]);
                if (child == null)
                    ThrowPathNotFoundError(path);

                TreeNode changedBuilt = BuildChangedNode(child);

                // Checkout applies to the last segment alone, and only when that node is not
                // checked out yet.
                if ((bCheckOut && !IsCheckedOut(changedBuilt)) & isLast)
                    CheckoutNode(changedBuilt);

                TreeNodeServer.ReplaceChildByReference(node, changedBuilt, child);

                node = changedBuilt;
            }

            return node;
        }

        /// <summary>
        /// Attaches the changed node for missingNode under parent with the given name and no
        /// children, checking out parent. Because BuildChangedNode may return a cached instance,
        /// the rename and ClearChildren act on that shared node.
        /// </summary>
        internal TreeNode AddMissingNode(
            string name, TreeNode missingNode, TreeNode parent)
        {
            TreeNode changed = BuildChangedNode(missingNode);

            changed.Name = name;
            changed.ClearChildren();
            CheckoutNode(parent);
            parent.AddChild(changed);
            return changed;
        }

        /// <summary>
        /// Xlink nodes keep their clone-cache entry; other nodes are removed by ItemId, which does
        /// nothing when the entry is absent.
        /// </summary>
        void RemoveCachedNode(TreeNode node)
        {
            if (IsXlinkNode(node))
                return;

            mClonedNodesCache.Remove((long)node.ItemId);
        }

        bool IsXlinkNode(TreeNode node)
        {
            if (XlinkTreeNode.IsXlinkNode(node))
                return true;

            TreeChangedNode changed = node as TreeChangedNode;
            if (changed == null)
                return false;

            return changed.Xlinked;
        }

        bool NeedUpdateAddedNode(TreeNode node, string newName, int fsProtections)
        {
            return node.Name != newName || (node.ItemFSProtection != fsProtections);
        }

        static readonly ILog mLog = LogManager.GetLogger("MergeTreeOperations");

        INodeCreator mChangedNodeCreator;
        /// <summary>
        /// Changed nodes keyed by revision ItemId, kept for the life of this instance.
        /// </summary>
        Dictionary<long, TreeNode> mClonedNodesCache;
    }
}
