/*
 * Rebuilds the direct children of a directory revision. The child item index cache gives the block
 * offset, and ChildItemReader reads the rows as tree nodes. Xlinks and revision rows are then read
 * in two batches and matched back to the nodes in their original order. Names come from the
 * repository names cache, through the name offsets the rows keep.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

using DatalayerFs.Caches;

using TreeNode = Codice.CM.Common.Tree.TreeNode;

namespace DatalayerFs.Serializers.Tree
{
    /// <summary>
    /// Reads the direct children of a directory revision as ChildItems.
    /// </summary>
    internal static class RevisionChildrenReader
    {
        internal static ChildItem[] GetRevisionChildren(
            uint orgId,
            RepId repId,
            int dirRevId,
            StorageFiles storageFiles,
            ItemNameCache itemNameCache,
            ChildItemIndexCache childItemIndexCache,
            RevisionIndexCache revisionIndexCache,
            TreeCache treeCache)
        {
            long blockOffset;
            // A directory revision with no block has no children, so an empty array is returned,
            // not null.
            if (!childItemIndexCache.GetRepositoryCache(orgId, repId).TryGet(dirRevId, out blockOffset))
                return new ChildItem[0];

            List<TreeNode> nodes;
            ChildItemReader reader = ChildItemReader.Build(
                storageFiles.GetRepositoryChildItemDataFile(orgId, repId));
            try
            {
                nodes = reader.ReadDirectoryNodes(blockOffset);
            }
            finally
            {
                // Disposing right after the read releases the read pointer the reader took.
                reader.Dispose();
            }

            ThreadSafeBidirectionalCache<string, uint> namesCache =
                itemNameCache.GetRepositoryCache(orgId, repId);
            ThreadSafeCache<int, long> revisionIndex =
                revisionIndexCache.GetRepositoryCache(orgId, repId);

            List<int> xlinkOffsets = new List<int>();
            List<int> revisionNodes = new List<int>();
            List<long> revisionOffsets = new List<long>();

            for (int i = 0; i < nodes.Count; i++)
            {
                if (XlinkTreeNode.IsXlinkNode(nodes[i]))
                {
                    xlinkOffsets.Add((int)nodes[i].RevInfo.Id);
                    continue;
                }

                long revisionOffset;
                revisionNodes.Add(i);
                // An id missing from the revision index is queued as -1, which keeps exactly one
                // queued offset per non-xlink node.
                revisionOffsets.Add(revisionIndex.TryGet((int)nodes[i].RevInfo.Id, out revisionOffset) ?
                    revisionOffset : -1);
            }

            RevisionRow[] revisions = RevisionReader.ReadFromIndexes(
                revisionOffsets, storageFiles.GetRepositoryRevisionsDataFile(orgId, repId));

            List<Xlink> xlinks = xlinkOffsets.Count == 0 ? new List<Xlink>() :
                XlinkReader.ReadXlinks(repId, xlinkOffsets, storageFiles.GetRepositoryXlinkDataFile(orgId, repId));

            ChildItem[] result = new ChildItem[nodes.Count];
            int xlinkIndex = 0;
            int revisionIndexPos = 0;

            // This second pass checks node types in the same order as the first, so the two
            // cursors take xlinks and revisions as they were queued. For example, nodes [file,
            // xlink, dir] use revisions[0], xlinks[0], revisions[1].
            for (int i = 0; i < nodes.Count; i++)
            {
                TreeNode node = nodes[i];

                if (XlinkTreeNode.IsXlinkNode(node))
                {
                    result[i] = new ChildXlink(xlinks[xlinkIndex++], dirRevId, node.ItemFSProtection);
                    continue;
                }

                string name;
                namesCache.TryGetReverse((uint)node.RevInfo.FIdAcl, out name);

                RevisionRow revision = revisions[revisionIndexPos++];

                ChildItem child = new ChildItem(
                    name, dirRevId, node.RevInfo.Id, revision.ItemId, node.ItemFSProtection);
                child.IsDirectory = node.IsDirectory();

                result[i] = child;
            }

            return result;
        }
    }
}
