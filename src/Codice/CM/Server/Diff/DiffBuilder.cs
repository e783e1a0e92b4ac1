/*
 * Turns single tree nodes, or pairs of them, with their paths into diff entries for moves,
 * renames, modifications, additions, deletions and protection-only changes. Each builder branches
 * on the node's RevInfo. A node with revision info becomes a plain DiffChanged or DiffMoved. A
 * node without it is treated as an xlink, resolved through GetXlink and wrapped in
 * DiffXlinkChanged. BuildModified, BuildAdded, BuildDeleted and BuildFsProtectionChanged return
 * null when no xlink is found, so callers must check for null.
 */
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using static Codice.CM.Common.Merge.Difference;

namespace Codice.CM.Server.Diff
{
    internal static class DiffBuilder
    {
        internal static DiffMoved BuildMove(
            TreeNodeWithPath deletedNode,
            TreeNodeWithPath addedNode)
        {
            // Only the deleted side is checked here; a null RevInfo marks an xlink, and an xlink
            // cannot be expressed as a move.
            if (deletedNode.Node.RevInfo == null)
            {
                throw new System.NotSupportedException(
                    "Moved xlink is not supported");
            }

            // The source path and parent come from the deleted node; the destination path, parent
            // and protection come from the added node.
            return new DiffMoved(deletedNode.Node.RevInfo,
                addedNode.Node.RevInfo,
                addedNode.Node.ItemFSProtection,
                deletedNode.Path,
                deletedNode.ParentItemId,
                addedNode.Path,
                addedNode.ParentItemId);
        }

        internal static DiffMoved BuildRename(
            TreeNodeWithPath deletedNode,
            TreeNodeWithPath addedNode)
        {
            if (deletedNode.Node.RevInfo == null)
            {
                throw new System.NotSupportedException(
                    "Renamed xlink is not supported");
            }

            // A rename stays in its directory, so the source path is rebuilt from the destination
            // path and the deleted node's name, and both ends carry the added node's parent id.
            string dstPath = addedNode.Path;
            string srcPath = MergePathOperations.RenameItem(dstPath,
                MergePathOperations.GetName(deletedNode.Path));

            return new DiffMoved(deletedNode.Node.RevInfo,
                addedNode.Node.RevInfo,
                addedNode.Node.ItemFSProtection,
                srcPath,
                addedNode.ParentItemId,
                dstPath,
                addedNode.ParentItemId);
        }

        internal static DiffChanged BuildModified(
            TreeNodeWithPath src,
            TreeNodeWithPath dst)
        {
            // With revision info on the source, the result pairs dst's revision and protection
            // with src's, giving the before and after of the change.
            if (src.Node.RevInfo != null)
            {
                return new DiffChanged(dst.Node.RevInfo,
                    dst.Node.ItemFSProtection,
                    dst.Path,
                    dst.ParentItemId,
                    DiffNodeStatus.Changed,
                    src.Node.RevInfo,
                    src.Node.ItemFSProtection);
            }

            // Without a source revision the node is taken as an xlink; if none can be found there
            // is nothing to report and null is returned.
            Xlink srcXlink = GetXlink(src);
            if (srcXlink == null)
                return null;

            Xlink dstXlink = GetXlink(dst);
            return new DiffXlinkChanged(dstXlink,
                dst.Node.ItemFSProtection,
                dst.Path,
                dst.ParentItemId,
                DiffNodeStatus.Changed,
                srcXlink,
                src.Node.ItemFSProtection);
        }

        internal static DiffChanged BuildAdded(TreeNodeWithPath node)
        {
            // A null RevInfo sends the node down the xlink path, which may return null.
            if (node.Node.RevInfo != null)
            {
                return new DiffChanged(node.Node.RevInfo,
                    node.Node.ItemFSProtection,
                    node.Path,
                    node.ParentItemId,
                    DiffNodeStatus.Added);
            }

            return BuildDiffXlinkChanged(
                node, DiffNodeStatus.Added);
        }

        internal static DiffChanged BuildDeleted(TreeNodeWithPath node)
        {
            // Same split as BuildAdded, but with the Deleted status.
            if (node.Node.RevInfo != null)
            {
                return new DiffChanged(node.Node.RevInfo,
                    node.Node.ItemFSProtection,
                    node.Path,
                    node.ParentItemId,
                    DiffNodeStatus.Deleted);
            }

            return BuildDiffXlinkChanged(
                node, DiffNodeStatus.Deleted);
        }

        internal static DiffChanged BuildFsProtectionChanged(
            TreeNodeWithPath src,
            TreeNodeWithPath dst)
        {
            // The old revision is passed as null, so only the protection change, src's against
            // dst's, is reported.
            if (dst.Node.RevInfo != null)
            {
                return new DiffChanged(dst.Node.RevInfo,
                    dst.Node.ItemFSProtection,
                    dst.Path,
                    dst.ParentItemId,
                    DiffNodeStatus.Changed,
                    (RevisionInfo)null,
                    src.Node.ItemFSProtection);
            }

            Xlink dstXlink = GetXlink(dst);
            if (dstXlink == null)
                return null;

            return new DiffXlinkChanged(dstXlink,
                dst.Node.ItemFSProtection,
                dst.Path,
                dst.ParentItemId,
                DiffNodeStatus.Changed,
                (Xlink)null,
                src.Node.ItemFSProtection);
        }

        internal static Xlink GetXlink(TreeNodeWithPath node)
        {
            // A TreeChangedNode carries its xlink directly; any other node is looked up through
            // XlinkTreeNode.
            if (node.Node is TreeChangedNode)
                return ((TreeChangedNode)node.Node).Xlink;

            return XlinkTreeNode.GetXlink(node.Node);
        }

        static DiffXlinkChanged BuildDiffXlinkChanged(
            TreeNodeWithPath node,
            DiffNodeStatus status)
        {
            // Returns null when the node has no xlink, and BuildAdded and BuildDeleted pass that
            // null on to their callers.
            Xlink xlink = GetXlink(node);
            if (xlink == null)
                return null;

            return new DiffXlinkChanged(xlink,
                node.Node.ItemFSProtection,
                node.Path,
                node.ParentItemId,
                status);
        }
    }
}
