/*
 * Records workspace edits such as checkouts, adds, deletes, moves, copies and protection changes
 * in a tree of changed nodes rooted at GetCurrentChangesTree, while subclasses supply lookups into
 * the loaded tree. Most operations first call ProcessTreeForNode, which walks the path and creates
 * any missing changed node from the loaded tree, then set flags or relink nodes. Checkin hands the
 * checked-in changes to a ChangesRemover and calls CleanChanges when it reports that nothing is
 * left. TransformerRuleCache indexes one mount's transformer rules by item id so the remover can
 * find move rules.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.WorkspaceServer.Tree.Changes;
using Codice.Client.Common;
using Codice.Client.Common.Tree;
using Codice.Client.Commands.Mount;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.TransformerRule;

namespace Codice.CM.WorkspaceServer.Tree
{
    public abstract class TreeOperations
    {
        public abstract void CleanChanges();

        public void Checkout(string cmpath)
        {
            TreeChangedNode changedNode = ProcessTreeForNode(cmpath);

            // Only the checkout flag changes; any revision update is left to the caller.
            changedNode.CheckedOut = true;
        }

        public void SetItemFSProtection(string cmpath, int itemFSProtection)
        {
            TreeChangedNode changedNode = ProcessTreeForNode(cmpath);

            // The previous protection is saved as the replaced value before it is overwritten.
            changedNode.SetAsReplacedFsProtection(changedNode.ItemFSProtection);
            changedNode.ItemFSProtection = itemFSProtection;
        }

        public void RebaseCheckedOutItem(string cmpath, RevisionInfo newRevInfo)
        {
            TreeChangedNode changedNode = GetChangesTree(cmpath);
            CmAssert.CheckNull(changedNode, "The item to rebase wasn't found");

            // Rebasing a checked out replaced item should convert it to checked out again
            if (!changedNode.Replaced)
            {
                // A non-replaced item must already be checked out; only its revision moves.
                CmAssert.AssertTrue(changedNode.CheckedOut,
                    "The item to rebase has to be checked out");
                changedNode.UpdateRevisionInfo(newRevInfo);
                return;
            }

            changedNode.CheckedOut = true;
            // Clearing the replaced revision and setting CheckedOut turns the replaced item back
            // into a plain checkout.
            changedNode.SetAsReplaced(null);
            changedNode.UpdateRevisionInfo(newRevInfo);
            // A copied item also drops its Copied status, ending up as a normal node that is only
            // checked out.
            if (!changedNode.Copied)
                return;

            changedNode.Status = TreeNodeStatus.Normal;
        }

        public void Copy(
            string cmpath, RevisionInfo revInfo,
            int fsProtection,
            RevisionInfo replacedRevInfo,
            int replacedFsProtection)
        {
            TreeChangedNode changedNode = ProcessTreeForNode(cmpath);

            // Added and, further down, checked-out items cannot take a copy on top.
            if (changedNode.Added)
                throw new System.NotSupportedException();

            // Copying again over a copy just replaces its revision and protection.
            if (changedNode.Copied)
            {
                changedNode.UpdateRevisionInfo(revInfo);
                changedNode.ItemFSProtection = fsProtection;
                return;
            }

            if (changedNode.CheckedOut)
                throw new System.NotSupportedException();

            if (changedNode.Normal || changedNode.MovedDst)
            {
                // The overwritten revision and protection are kept as replaced values; a
                // replacedFsProtection of -2 records none.
                if (replacedRevInfo != null)
                    changedNode.SetAsReplaced(replacedRevInfo);

                if (replacedFsProtection != -2)
                    changedNode.SetAsReplacedFsProtection(replacedFsProtection);

                // A move destination keeps its MovedDst status, and only a Normal node becomes
                // Copied.
                if (changedNode.Normal)
                    changedNode.Status = TreeNodeStatus.Copied;

                changedNode.UpdateRevisionInfo(revInfo);
                changedNode.ItemFSProtection = fsProtection;
                return;
            }

            // Every other status, such as deleted or moved source, is rejected.
            throw new System.NotSupportedException();
        }

        public void Checkin(
            string cmBasePath,
            TreeChangedNode changes,
            TreeNode resultTree)
        {
            if (changes == null)
                return;

            // Subclasses may supply a remover that knows transformer rules for the base path.
            ChangesRemover remover = GetChangesRemover(cmBasePath);

            remover.RemoveChanges(cmBasePath, changes, resultTree);

            if (!remover.IsCleanAllNeeded())
                return;

            CleanChanges();
        }

        public void Add(string cmpath, AddInfo info)
        {
            // The parent is processed first so every directory on the path has a changed node to
            // attach to.
            string parentCmPath = WorkspacePath.GetParentDirectory(cmpath);
            TreeChangedNode parent = ProcessTreeForNode(parentCmPath);

            // Overwrites the caller's info name with the name relative to the parent.
            info.Name = WorkspacePath.GetName(parentCmPath, cmpath);

            ProcessAddedNodes(parent, new AddInfo[] { info });
        }

        public ChangedNode Delete(string cmpath)
        {
            TreeChangedNode treeNode = ProcessTreeForNode(cmpath);
            CmAssert.CheckNull(treeNode, "The item to delete wasn't found");

            // Marks the node deleted in place; the node stays in the tree and is returned.
            ChangedNodeDeleter.Delete(treeNode);

            return treeNode;
        }

        public void Move(string srcPath, string dstPath)
        {
            if (srcPath == dstPath)
                return;

            string dstName;

            TreeChangedNode node = ProcessTreeForNode(srcPath);
            CmAssert.CheckNull(node, "The item to move wasn't found");

            TreeChangedNode dstParent = ProcessTreeForNode(
                WorkspacePath.GetParentDirectory(dstPath));
            CmAssert.CheckNull(dstParent, "The move destination wasn't found");

            TreeChangedNode srcParent = ProcessTreeForNode(
                WorkspacePath.GetParentDirectory(srcPath));
            CmAssert.CheckNull(srcParent, "The move source wasn't found");

            dstName = WorkspacePath.GetItemName(dstPath);

            // Added or simply copied nodes are renamed and re-parented directly, without creating
            // a moved pair.
            if (node.Added || node.SimpleCopied)
            {
                node.Name = dstName;
                if (srcParent == dstParent)
                    return;

                srcParent.RemoveChild(node);
                dstParent.AddChild(node);
                return;
            }

            // Moving an already moved destination relinks it instead of stacking a second move.
            if (node.MovedDst)
            {
                TreeMovedNode movedNode = node as TreeMovedNode;
                CmAssert.AssertIsNotNull(movedNode);
                TreeMovedNode source = movedNode.GetSource();
                CmAssert.AssertIsNotNull(source);

                TreeChangedNode movedParent = movedNode.Parent;
                TreeChangedNode sourceParent = source.Parent;
                movedParent.RemoveChild(movedNode);

                // Moving back to the original parent and name cancels the move: the source entry
                // is removed, and the node survives as a normal changed node only while it is
                // checked out or has child changes.
                if (sourceParent == dstParent && source.Name == dstName)
                {
                    sourceParent.RemoveChild(source);

                    if (movedNode.CheckedOut || movedNode.HasChildren)
                    {
                        node = TreeMovedNodeConverter.ConvertMovedToNormalChangedNode(movedNode);
                        node.Name = dstName;
                        dstParent.AddChild(node);
                    }

                    return;
                }

                // Otherwise the node goes to the new place and its source entry stays where it
                // was.
                movedNode.Name = dstName;
                dstParent.AddChild(movedNode);
                return;
            }

            TreeMovedNode oldPath;
            TreeMovedNode newPath;
            // A plain node becomes a pair: oldPath stays under the source parent to mark the move
            // source, and newPath goes to the destination.
            TreeMovedNodeConverter.CreateMovedNodesFromChangedNode(node, out oldPath, out newPath);

            srcParent.RemoveChild(node);
            srcParent.AddChild(oldPath);

            newPath.Name = dstName;
            dstParent.AddChild(newPath);
        }

        protected void MoveWithoutCreatingChanges(string srcPath, string dstPath)
        {
            if (srcPath == dstPath)
                return;

            // Only an existing changed node is relocated; without one there is nothing to move and
            // no change is created.
            TreeChangedNode nodeToMove = TreeWalker.GetNodeForPath(
                srcPath, GetCurrentChangesTree()) as TreeChangedNode;

            if (nodeToMove == null)
                return;

            TreeChangedNode srcParent = ProcessTreeForNode(
                WorkspacePath.GetParentDirectory(srcPath));
            CmAssert.CheckNull(srcParent, "The move source wasn't found");

            TreeChangedNode dstParent = ProcessTreeForNode(
                WorkspacePath.GetParentDirectory(dstPath));
            CmAssert.CheckNull(dstParent, "The move destination wasn't found");

            srcParent.RemoveChild(nodeToMove);
            nodeToMove.Name = WorkspacePath.GetItemName(dstPath);
            dstParent.AddChild(nodeToMove);
        }

        protected TreeChangedNode GetChangesTree(string cmPath)
        {
            return TreeWalker.GetNodeForPath(cmPath, GetCurrentChangesTree())
                as TreeChangedNode;
        }

        protected TreeChangedNode BuildNormalizedChangesTreeFromPaths(
            TreeChangedNode changesTree, string[] cmpaths)
        {
            // Copies only the nodes on the given paths, keeping names and revisions but giving
            // every node Normal status; for "/a/b" and "/a/c" the clone holds a single "a" with
            // children "b" and "c".
            TreeChangedNode changesTreeClone = new TreeChangedNode(
                changesTree.Name,
                changesTree.RevInfo,
                TreeNodeStatus.Normal);

            foreach (string path in cmpaths)
            {
                TreeChangedNode originalNode = changesTree;
                TreeChangedNode normalizedNode = changesTreeClone;

                // The root is already in the clone.
                if (path == "/")
                    continue;

                // Note that the first element is always an empty string "" (it means the root)
                string[] pathParts = path.Split('/');

                // Skip the first element, it's the root and we've already taken case of it.
                for (int i = 1; i < pathParts.Length; i++)
                {
                    string name = pathParts[i];

                    TreeChangedNode normalizedChild =
                        normalizedNode.GetChildByName(name) as TreeChangedNode;

                    TreeChangedNode originalChild =
                        originalNode.GetChildByName(name) as TreeChangedNode;

                    if (normalizedChild == null)
                    {
                        // The original tree must contain every name along each path.
                        normalizedChild = new TreeChangedNode(
                            originalChild.Name,
                            originalChild.RevInfo,
                            TreeNodeStatus.Normal);

                        normalizedNode.AddChild(normalizedChild);
                    }

                    originalNode = originalChild;
                    normalizedNode = normalizedChild;
                }
            }

            return changesTreeClone;
        }

        protected virtual string DisplayErrorPath(string cmpath)
        {
            return cmpath;
        }

        protected TreeChangedNode ProcessTreeForNode(
            TreeChangedNode changedNode, object treeNode, string cmpath)
        {
            // "/" maps to the root of the changes tree itself.
            if (cmpath == "/")
                return changedNode;

            // The path starts with a slash, the first item will be empty "".
            // Skip it and start processing the list form the second one.
            string[] items = cmpath.Split('/');
            for (int i = 1; i < items.Length; i++)
            {
                string name = items[i];

                TreeChangedNode child = changedNode.GetChildByName(name)
                    as TreeChangedNode;

                // treeNode walks the loaded tree in step with the changes tree, so each level is
                // looked up under its parent there.
                object treeChild = GetTreeChildByName(name, treeNode);

                // For the intermediate nodes I haven't found, I should raise 
                // an error. It means I'm trying to process something which
                // has no container in the tree.

                if (treeChild == null &&
                        i < items.Length - 1 &&
                            child == null)
                {
                    throw new System.Exception(string.Format(
                        "Can't find item {0} in tree",
                        DisplayErrorPath(cmpath)));
                }

                // If there's no child I have to create one.
                // Otherwise we are updating an existing one
                if (child == null)
                {
                    // A missing changed node is created from the loaded-tree node; for the last
                    // item that node may be null, and the subclass builds from it as it sees fit.
                    child = BuildTreeChangedNodeFromTreeNode(treeChild);
                    changedNode.AddChild(child);
                }

                changedNode = child;
                treeNode = treeChild;
            }

            return changedNode;
        }

        protected void UnloadChanges(string cmPath)
        {
            // Drops the changed node with its whole subtree, recording no new change.
            TreeChangedNode changedNode = TreeWalker.GetNodeForPath(cmPath,
                GetCurrentChangesTree()) as TreeChangedNode;

            if (changedNode == null)
                return;

            string parentPath = WorkspacePath.GetParentDirectory(cmPath);
            // The parent must be in the changes tree, since its child was just found there.
            TreeChangedNode parent = TreeWalker.GetNodeForPath(parentPath,
                GetCurrentChangesTree()) as TreeChangedNode;

            parent.RemoveChild(changedNode);
        }

        protected void MarkXlinkAsCheckedIn(string cmpath)
        {
            TreeChangedNode changedNode = ProcessTreeForNode(cmpath);

            CmAssert.AssertTrue(changedNode.Xlinked,
                "Only an xlinked changed node can be set as checked-in");

            changedNode.SetAsCheckedInXlink();
        }

        internal static RevisionInfo CheckoutRevision(
            RevisionInfo revInfo, long coBrId)
        {
            // For a revision with Id 57 the clone gets Id -1, ParentId 57, the given branch, the
            // current user as owner and the checked-out flag.
            RevisionInfo workingRevInfo = RevisionInfoCloner.CloneRevision(revInfo);

            workingRevInfo.Id = -1;
            workingRevInfo.ParentId = revInfo.Id;
            workingRevInfo.BranchId = coBrId;
            workingRevInfo.Owner = UserInfo.Get().GetCurrentSEID();
            workingRevInfo.CheckedOut = true;

            return workingRevInfo;
        }

        void ProcessAddedNodes(TreeChangedNode node, IList infos)
        {
            // Ends the recursion on leaves and on empty child lists.
            if (infos == null || infos.Count == 0)
                return;

            // The cache is built once per parent, and each new child is added to it, so a name
            // repeated within infos is caught as well.
            AddNodeCache nodeCache = new AddNodeCache(node);

            foreach (AddInfo info in infos)
            {
                TreeChangedNode child = new TreeChangedNode(
                    info.Name,
                    info.RevInfo,
                    TreeNodeStatus.Added);

                child.CheckedOut = true;
                child.ItemFSProtection = info.ItemFSProtection;

                // Throws before the child is attached, so a duplicate name never reaches the tree.
                nodeCache.CheckDuplicatedChildren(child, node.Name);

                // Checks are skipped here because the cache has already checked the name.
                node.AddChildWithoutChecks(child);
                nodeCache.AddChildNodeToCache(child);

                // Children of the added item are added as added nodes under it.
                ProcessAddedNodes(child, info.Children);
            }
        }

        /// <summary>
        /// The base remover has no transformer rules and starts at the current changes tree.
        /// </summary>
        protected virtual ChangesRemover GetChangesRemover(string cmBasePath)
        {
            return new ChangesRemover(GetCurrentChangesTree());
        }

        protected abstract TreeChangedNode ProcessTreeForNode(string cmpath);
        protected internal abstract TreeChangedNode GetCurrentChangesTree();
        protected abstract object GetTreeChildByName(string name, object node);
        protected abstract TreeChangedNode BuildTreeChangedNodeFromTreeNode(object treeNode);

        /// <summary>
        /// Name index of one parent's live children, used to reject duplicate names while adding.
        /// </summary>
        class AddNodeCache
        {
            public AddNodeCache(TreeChangedNode node)
            {
                mChildCache = BuildChildCache(node);
            }

            public void CheckDuplicatedChildren(
                TreeChangedNode childNode, string parentName)
            {
                if (childNode.Status == TreeNodeStatus.Deleted)
                    return;

                // Deleted and moved-source siblings are not in the cache, so their names can be
                // reused.
                if (!mChildCache.Contains(childNode.Name))
                    return;

                throw new CmException(
                    "TREE_CANT_ADD_DUPLICATED_NAME",
                    new object[] { childNode.Name, parentName });
            }

            public void AddChildNodeToCache(TreeChangedNode childNode)
            {
                mChildCache.Add(childNode.Name, childNode);
            }

            Hashtable BuildChildCache(TreeChangedNode node)
            {
                Hashtable result = new Hashtable();

                if (node.Children == null)
                    return result;

                foreach (TreeChangedNode child in node.Children)
                {
                    // These entries no longer hold a name in the directory.
                    if (child.Deleted || child.MovedSrc)
                        continue;

                    result.Add(child.Name, child);
                }

                return result;
            }

            Hashtable mChildCache;
        }
    }

    /// <summary>
    /// Built only through BuildForMount, so the index is never null.
    /// </summary>
    internal class TransformerRuleCache
    {
        TransformerRuleCache()
        {
        }

        internal static TransformerRuleCache BuildForMount(
            IList<ExtendedTransformerRule> rules, MountPointId mountId)
        {
            TransformerRuleCache result = new TransformerRuleCache();
            result.mTransformedCache = BuildTransformedIndex(rules, mountId);
            return result;
        }

        internal bool TryGetMoveRule(object itemId, out TransformerMoveRule mvRule)
        {
            ExtendedTransformerRule rule;
            if (!mTransformedCache.TryGetValue(itemId, out rule))
            {
                mvRule = null;
                return false;
            }

            // A rule of any other kind counts as a miss.
            mvRule = rule.Rule as TransformerMoveRule;
            return mvRule != null;
        }

        static Dictionary<object, ExtendedTransformerRule> BuildTransformedIndex(
            IList<ExtendedTransformerRule> rules, MountPointId targetMountId)
        {
            Dictionary<object, ExtendedTransformerRule> result =
                new Dictionary<object, ExtendedTransformerRule>();

            if (rules == null || rules.Count == 0)
                return result;

            // Only rules for the target mount are kept; two of them with the same item id make
            // Dictionary.Add throw.
            foreach (ExtendedTransformerRule rule in rules)
                if (rule.MountId.Equals(targetMountId))
                    result.Add(rule.ItemId, rule);

            return result;
        }

        Dictionary<object, ExtendedTransformerRule> mTransformedCache;
    }
}
