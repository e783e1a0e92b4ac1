/*
 * Decides whether a changed tree node really carries modified content. For a copied directory it
 * compares the node against the server tree of the revision it was copied from. Xlinks, files and
 * non-copied directories are judged from the node's own flags and hashes. Copied directories are
 * judged by looking for non-copied or rewritten children inside, then by comparing child by child
 * with the server tree. Verdicts for copied directories are cached per node in one dictionary that
 * lives as long as the checker and is shared by all calls.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Server.Diff;

namespace Codice.CM.Server.Checkin
{
    public class CheckinModifiedContentChecker
    {
        public CheckinModifiedContentChecker(ITreeProvider treeProvider)
        {
            mTreeProvider = treeProvider;
            mModifiedCopiedDirectories = new Dictionary<TreeChangedNode, bool>();
        }

        public bool IsContentModified(TreeChangedNode changedNode)
        {
            if (changedNode.Xlinked)
            {
                // For an xlink, only its checked-out flag counts. Its children and hash are not
                // examined.
                return changedNode.CheckedOut;
            }

            if (!changedNode.IsDirectory())
            {
                return IsFileContentModified(changedNode);
            }

            if (!changedNode.Copied)
            {
                // A directory that was not copied counts as modified whenever it has any children.
                return changedNode.HasChildren;
            }

            // This cheap local scan runs first. Only when it finds nothing does the code fetch the
            // server tree for a full comparison.
            if (ContainsNotCopiedChangedInside(changedNode, mModifiedCopiedDirectories))
            {
                return true;
            }

            return IsCopiedDirectoryContentModified(changedNode, null);
        }

        bool IsCopiedDirectoryContentModified(
            TreeChangedNode changedNode,
            TreeNode serverNode)
        {
            bool isModified;
            // A cached verdict is reused, so a copied directory that is reached both from the top
            // level and through recursion is compared only once.
            if (mModifiedCopiedDirectories.TryGetValue(changedNode, out isModified))
            {
                return isModified;
            }

            if (serverNode == null)
            {
                // At the top level the server tree is loaded by the node's revision id. Recursive
                // calls pass in the server child instead, so the tree is not fetched again.
                serverNode = mTreeProvider.GetTreeForRevision(changedNode.RevInfo.Id);
                CmAssert.AssertIsNotNull(serverNode);
            }

            // A different child count settles the question without visiting the children. Example:
            // three local children against two on the server gives true.
            if (changedNode.ChildrenCount != serverNode.ChildrenCount)
            {
                mModifiedCopiedDirectories.Add(changedNode, true);
                return true;
            }

            if (!changedNode.HasChildren)
            {
                mModifiedCopiedDirectories.Add(changedNode, false);
                return false;
            }

            // The first modified child is enough, and the loop stops there. The verdict is cached
            // either way.
            isModified = false;
            foreach (TreeChangedNode chgChild in changedNode.Children)
            {
                if (!IsModifiedChild(chgChild, serverNode))
                {
                    continue;
                }

                isModified = true;
                break;
            }

            mModifiedCopiedDirectories.Add(changedNode, isModified);
            return isModified;
        }

        bool IsModifiedChild(TreeChangedNode chgChild, TreeNode serverParent)
        {
            // A child that was not copied is new content, so it counts as a change.
            if (!chgChild.Copied)
            {
                return true;
            }

            TreeNode serverChild = serverParent.GetChildByName(chgChild.Name);
            if (serverChild == null)
            {
                return true;
            }

            if (IsModifiedItemId(chgChild, serverChild))
            {
                return true;
            }

            if (IsModifiedFsProtection(chgChild, serverChild))
            {
                return true;
            }

            // For an xlinked child, the xlink target comparison decides alone. The revision and
            // content checks after it are skipped.
            if (chgChild.Xlinked)
            {
                return IsModifiedCopiedXlink(chgChild, serverChild);
            }

            if (IsModifiedRevision(chgChild, serverChild))
            {
                return true;
            }

            if (!chgChild.IsDirectory())
            {
                return IsFileContentModified(chgChild);
            }

            // A copied subdirectory recurses with the matching server child as its reference.
            return IsCopiedDirectoryContentModified(chgChild, serverChild);
        }

        static bool ContainsNotCopiedChangedInside(
            TreeChangedNode chgNode,
            Dictionary<TreeChangedNode, bool> modifiedCopiedDirectories)
        {
            bool isModified;
            // Only a cached true short-circuits here. A cached false still lets the subtree be
            // scanned.
            if (modifiedCopiedDirectories.TryGetValue(chgNode, out isModified) && isModified)
            {
                return true;
            }

            if (!chgNode.HasChildren)
            {
                return false;
            }

            foreach (TreeChangedNode chgChild in chgNode.Children)
            {
                // The first child that was not copied marks this directory as modified, and the
                // verdict is cached.
                if (!chgChild.Copied)
                {
                    modifiedCopiedDirectories.Add(chgNode, true);
                    return true;
                }

                if (!chgChild.IsDirectory())
                {
                    if (!IsFileContentModified(chgChild))
                    {
                        continue;
                    }

                    modifiedCopiedDirectories.Add(chgNode, true);
                    return true;
                }

                // Recursion goes into copied subdirectories. A true result deep inside is cached
                // at every level on the way back up.
                if (ContainsNotCopiedChangedInside(chgChild, modifiedCopiedDirectories))
                {
                    modifiedCopiedDirectories.Add(chgNode, true);
                    return true;
                }
            }

            return false;
        }

        static bool IsModifiedFsProtection(TreeChangedNode chgChild, TreeNode serverChild)
        {
            if (chgChild.CheckinData == null)
            {
                return false;
            }

            // A protection of -1 in the checkin data skips the comparison, so it never counts as a
            // change.
            if (chgChild.CheckinData.ItemFSProtection == -1)
            {
                return false;
            }

            return chgChild.CheckinData.ItemFSProtection != serverChild.ItemFSProtection;
        }

        static bool IsModifiedItemId(
            TreeChangedNode chgChild,
            TreeNode serverChild)
        {
            return !serverChild.ItemId.Equals(chgChild.ItemId);
        }

        static bool IsModifiedRevision(
            TreeChangedNode chgChild,
            TreeNode serverChild)
        {
            return serverChild.RevInfo.Id != chgChild.RevInfo.Id;
        }

        static bool IsFileContentModified(ChangedNode chgNode)
        {
            // A file counts as modified only if it is checked out, has checkin data, and its new
            // hash differs from the hash of its current revision.
            if (!chgNode.CheckedOut)
            {
                return false;
            }

            if (chgNode.CheckinData == null)
            {
                return false;
            }

            return chgNode.CheckinData.Hash != chgNode.RevInfo.Hash;
        }

        static bool IsModifiedCopiedXlink(ChangedNode chgNode, TreeNode treeNode)
        {
            // An xlink that is not checked out keeps its target, so no server lookup is made.
            if (!chgNode.CheckedOut)
            {
                return false;
            }

            Xlink serverXlink = XlinkTreeNode.GetXlink(treeNode);
            return !DiffTree.IsSameXlinkTarget(chgNode.Xlink, serverXlink);
        }

        ITreeProvider mTreeProvider;
        Dictionary<TreeChangedNode, bool> mModifiedCopiedDirectories;
    }
}
