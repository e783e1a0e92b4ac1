/*
 * Checks a checkin's changed tree against the server tree before it is committed. The recursive
 * check walks the changed tree and the matching server nodes side by side. It throws when a file's
 * loaded revision differs from the server's. When asked, it also collects a CANT_CHECKIN_SAME_DATA
 * exception for each checked-out item or xlink whose data matches the server. A directory counts
 * as unchanged only when none of its children changed, so each call returns a flag that its parent
 * folds in. A separate integrity check gathers parent revision ids from the tree and looks them up
 * in the repository.
 */
using System.Collections;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Data;

namespace Codice.CM.Server.Checkin
{
    public static class TreeExceptionManager
    {
        /// <summary>
        /// Returns an empty array when either tree is null. The changed tree's root is passed twice
        /// because it is also the root used to resolve paths for error messages.
        /// </summary>
        public static CheckinException[] CheckSameDataAndConsistentParentException(
            TreeChangedNode changedTree,
            TreeNode serverTree,
            long loadedCset,
            bool bCheckChanged)
        {
            List<CheckinException> result = new List<CheckinException>();

            if (changedTree == null || serverTree == null)
                return result.ToArray();

            CheckSameDataAndConsistentParentException(changedTree, serverTree,
                bCheckChanged, changedTree, loadedCset, result);

            return result.ToArray();
        }

        public static void CheckTreeIntegrity(
            RepId repId,
            TreeChangedNode changedTree)
        {
            if (changedTree == null)
                return;

            List<long> expectedRevIds = new List<long>();
            // Added and xlinked nodes are skipped together with their whole subtree, so only ids
            // of existing items reach the query.
            RecursivelyGetChildrenRevIds(changedTree, expectedRevIds);

            List<RevisionInfo> revInfos = DataQueryFactory.Get().GetRevisionInfos(
                repId, expectedRevIds);

            CheckinOperationCommon.CheckRevisionsFoundInRep(
                repId, revInfos, expectedRevIds);
        }

        /// <summary>
        /// Returns true when this node and its whole subtree carry no change. Even after one child
        /// is found changed, the loop still visits the remaining children so that every unchanged
        /// descendant gets reported.
        /// </summary>
        static bool CheckSameDataAndConsistentParentException(
            TreeChangedNode changedNode,
            TreeNode serverNode,
            bool bCheckChanged,
            TreeChangedNode changedTree,
            long loadedCset,
            List<CheckinException> exceptions)
        {
            if (changedNode.HasChildren)
            {
                bool bChanged = false;
                foreach (TreeChangedNode child in changedNode.Children)
                {
                    // Structural changes mark the parent as changed without descending, since
                    // there is no matching server data to compare.
                    if (child.Added || child.Deleted ||
                        child.MovedDst || child.Copied)
                    {
                        bChanged = true;
                        continue;
                    }

                    if (child.Normal && child.Xlinked)
                    {
                        // A changed xlink marks the parent as changed, while an unchanged one only
                        // adds a report.
                        if (CheckXlinkChanged(serverNode, child, bCheckChanged, exceptions))
                            bChanged = true;
                        continue;
                    }

                    // Children in any other state are skipped and leave the parent's flag as it
                    // is.
                    if (!child.Normal && !child.MovedSrc)
                        continue;

                    TreeNode serverChild = serverNode.GetChildByName(child.Name);
                    CmAssert.CheckNull(serverChild,
                        "The item should be found on the server tree. " +
                        "Child [{0}]. Parent [{1}]", child.Name, serverNode.Name);

                    // A move source with no node to process means the item left this directory,
                    // which changes it.
                    if (child.MovedSrc && child.GetNodeToProcess() == null)
                    {
                        bChanged = true;
                        continue;
                    }

                    // This may throw, which ends the whole check instead of adding to the list.
                    CheckInconsistentParentException(
                        child, serverChild, changedTree, loadedCset);

                    if (!CheckSameDataAndConsistentParentException(child.GetNodeToProcess(),
                        serverChild, bCheckChanged, changedTree, loadedCset, exceptions))
                    {
                        bChanged = true;
                    }
                }

                if (bChanged)
                    return false;
            }

            if (!changedNode.CheckedOut)
                return false;

            if (!changedNode.Normal)
                return false;

            // Files are compared by hash, while directories depend only on their children and
            // protection.
            if (!changedNode.IsDirectory() &&
                changedNode.CheckinData.Hash != serverNode.RevInfo.Hash)
            {
                return false;
            }

            // A protection of -1 skips this comparison.
            if (changedNode.CheckinData.ItemFSProtection != -1 &&
                changedNode.CheckinData.ItemFSProtection != serverNode.ItemFSProtection)
            {
                return false;
            }

            // This only reports the item. The result is still true, so parents treat it as
            // unchanged.
            if (bCheckChanged)
            {
                exceptions.Add(new CheckinException(changedNode.ItemId,
                    new CmException("CANT_CHECKIN_SAME_DATA", string.Empty)));
            }

            return true;
        }

        static bool CheckXlinkChanged(
            TreeNode serverNode,
            TreeChangedNode child,
            bool bCheckChanged,
            IList exceptions)
        {
            if (IsXlinkChanged(serverNode, child))
                return true;

            if (bCheckChanged)
            {
                exceptions.Add(new CheckinException(child.ItemId,
                    new CmException("CANT_CHECKIN_SAME_DATA", string.Empty)));
            }

            // An unchanged xlink, like an unchanged file, leaves its parent directory unchanged.
            return false;
        }

        static bool IsXlinkChanged(TreeNode serverNode, TreeChangedNode child)
        {
            // Any reason to doubt equality, such as a missing server child or one that is not an
            // xlink, counts as a change.
            if (child.CheckinData != null &&
                child.CheckinData.ItemFSProtection != -1 &&
                child.CheckinData.ItemFSProtection != serverNode.ItemFSProtection)
            {
                return true;
            }

            TreeNode serverChild = serverNode.GetChildByItemId(child.ItemId);

            if (serverChild == null)
                return true;

            if (!XlinkTreeNode.IsXlinkNode(serverChild))
                return true;

            Xlink serverXlink = XlinkTreeNode.GetXlink(serverChild);

            if (serverXlink == null)
                return true;

            return XlinkChangedChecker.IsChanged(serverXlink, child.Xlink);
        }

        static void CheckInconsistentParentException(
            TreeChangedNode changedNode,
            TreeNode serverNode,
            TreeChangedNode changedTree,
            long loadedCset)
        {
            if (changedNode.IsDirectory())
                return;

            // Matching revision ids mean the client based its change on the revision the server
            // holds.
            if (changedNode.RevInfo.Id == serverNode.RevInfo.Id)
                return;

            // The item's path in the changed tree and the loaded changeset are passed as arguments
            // to the thrown exception.
            string pathInChangedTree = PathInTreeResolver.Resolve(
                changedNode.RevInfo.ItemId, changedTree);

            throw new CmException(
                "WRONG_PARENT_IN_CHECKIN", pathInChangedTree, loadedCset);
        }

        static void RecursivelyGetChildrenRevIds(
            ChangedNode node, List<long> revIds)
        {
            if (node.Added || node.Xlinked)
                return;

            long parentId = CheckinOperationCommon.GetParentId(node);

            // A parent id of -1 is not collected.
            if (parentId != -1)
                revIds.Add(parentId);

            if (!node.HasChildren)
                return;

            foreach (ChangedNode child in node.Children)
            {
                RecursivelyGetChildrenRevIds(child, revIds);
            }
        }
    }
}
