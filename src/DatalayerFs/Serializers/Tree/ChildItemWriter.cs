/*
 * Stores the children of directory revisions for one repository. Callers group ChildItems with
 * IndexChildrenByDirRevision. WriteChildItems then writes and commits every xlink while BuildRow
 * turns each group into a block of rows. It appends all blocks to the child items data file at
 * once and writes an IdOffsetIndexRow per block to the index file. The child item index cache gets
 * the same id and offset pairs when it returns a cache to update. Every child name must already be
 * in the repository names cache, and GetNewNames lists those that are not.
 */
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Caches;

namespace DatalayerFs.Serializers.Tree
{
    /// <summary>
    /// Writes the children of directory revisions: a block per directory revision in the child
    /// items file (the int count, then a ChildItemRow per child) and its offset in the child
    /// items index. Xlinks go to the xlinks file and the child keeps their offset.
    /// </summary>
    internal static class ChildItemWriter
    {
        internal class RevisionChildren
        {
            internal int DirRevId;
            internal List<ChildItem> Children = new List<ChildItem>();
        }

        /// <summary>
        /// The names of the children that the names cache does not hold yet.
        /// </summary>
        internal static HashSet<string> GetNewNames(
            List<ChildItem> childItems, ThreadSafeBidirectionalCache<string, uint> namesCache)
        {
            // A set, so a name shared by several children is returned once; an empty list gives an
            // empty set.
            HashSet<string> result = new HashSet<string>();

            foreach (ChildItem child in childItems)
            {
                if (!namesCache.ContainsDirectKey(child.Name))
                    result.Add(child.Name);
            }

            return result;
        }

        /// <summary>
        /// Groups the children by their directory revision, keeping the order they came in.
        /// </summary>
        internal static List<RevisionChildren> IndexChildrenByDirRevision(List<ChildItem> childItems)
        {
            List<RevisionChildren> result = new List<RevisionChildren>();
            // The dictionary finds a group in one lookup, while the list keeps groups in the order
            // their directory revision first appears. For example, children with directory
            // revisions 5, 7, 5 give [5: first and third child] then [7: second child].
            Dictionary<int, RevisionChildren> byDirRevId = new Dictionary<int, RevisionChildren>();

            foreach (ChildItem child in childItems)
            {
                int dirRevId = (int)child.DirectoryRevisionId;

                RevisionChildren revisionChildren;
                if (!byDirRevId.TryGetValue(dirRevId, out revisionChildren))
                {
                    revisionChildren = new RevisionChildren();
                    revisionChildren.DirRevId = dirRevId;
                    byDirRevId.Add(dirRevId, revisionChildren);
                    result.Add(revisionChildren);
                }

                revisionChildren.Children.Add(child);
            }

            return result;
        }

        internal static unsafe void WriteChildItems(
            uint orgId,
            RepId repId,
            List<RevisionChildren> revisionsWithChildren,
            ItemNameCache itemNameCache,
            ChildItemIndexCache childItemIndexCache,
            StorageFiles storageFiles)
        {
            // For an empty list nothing is appended, indexed or cached.
            if (revisionsWithChildren.Count == 0)
                return;

            ThreadSafeBidirectionalCache<string, uint> namesCache =
                itemNameCache.GetRepositoryCache(orgId, repId);

            // Xlinks are written and committed before any row reaches the data file, because an
            // xlink row needs the offset the xlinks file gives back.
            List<ChildItemRow[]> blocks = WriteXlinksAndBuildBlocks(
                revisionsWithChildren, namesCache, storageFiles.GetRepositoryXlinkDataFile(orgId, repId));

            long dataSize = 0;
            // This is the exact size of the single append: each block is the count header plus 13
            // bytes per row. With the int count as header, blocks of 3 and 1 children need (4 +
            // 39) + (4 + 13) = 60 bytes.
            foreach (ChildItemRow[] block in blocks)
                dataSize += CommonFormatSizes.TreeHeaderSize + (long)block.Length * ChildItemRow.StructSize;

            IMemoryMappedStorageFile dataFile = storageFiles.GetRepositoryChildItemDataFile(orgId, repId);

            List<IdOffsetIndexRow> indexes = new List<IdOffsetIndexRow>(blocks.Count);

            long position;
            // The pointer is the file base and position is where the appended area starts, so the
            // offsets written below and stored in the index are absolute file offsets, the same
            // ones ChildItemReader adds to its read pointer.
            byte* pFile = dataFile.AcquireAppendPointer(dataSize, out position);
            try
            {
                long offset = position;
                for (int i = 0; i < blocks.Count; i++)
                {
                    // blocks[i] was built from revisionsWithChildren[i], so the same index pairs a
                    // block with its directory revision id.
                    indexes.Add(new IdOffsetIndexRow(revisionsWithChildren[i].DirRevId, offset));

                    *(int*)(pFile + offset) = blocks[i].Length;
                    ChildItemRow* pChild = (ChildItemRow*)(pFile + offset + CommonFormatSizes.TreeHeaderSize);
                    for (int j = 0; j < blocks[i].Length; j++)
                        pChild[j] = blocks[i][j];

                    offset += CommonFormatSizes.TreeHeaderSize + (long)blocks[i].Length * ChildItemRow.StructSize;
                }
            }
            catch
            {
                // On failure the append pointer is released with a size of 0 instead of the
                // computed size, and the exception goes on.
                dataSize = 0;
                throw;
            }
            finally
            {
                dataFile.ReleaseAppendPointer(dataSize);
            }

            // The index rows are written only after the data append succeeded: one per directory
            // revision, in block order.
            FixedRowFile<IdOffsetIndexRow>.Write(
                indexes, storageFiles.GetRepositoryChildItemIndexFile(orgId, repId));

            ThreadSafeCache<int, long> indexCache =
                childItemIndexCache.GetRepositoryCacheToUpdate(orgId, repId);
            // When no cache is returned, only the index file gets the new offsets.
            if (indexCache == null)
                return;

            foreach (IdOffsetIndexRow index in indexes)
                indexCache.Set(index.Id, index.Offset);
        }

        static List<ChildItemRow[]> WriteXlinksAndBuildBlocks(
            List<RevisionChildren> revisionsWithChildren,
            ThreadSafeBidirectionalCache<string, uint> namesCache,
            LockedStorageFile xlinksFile)
        {
            List<ChildItemRow[]> result = new List<ChildItemRow[]>(revisionsWithChildren.Count);

            // One writer handles every xlink of the batch. It is committed once after all rows are
            // built, and rolled back if any row fails, such as on a name missing from the cache.
            XlinkWriter xlinkWriter = XlinkWriter.Build(xlinksFile);
            try
            {
                foreach (RevisionChildren revisionChildren in revisionsWithChildren)
                {
                    ChildItemRow[] block = new ChildItemRow[revisionChildren.Children.Count];

                    for (int i = 0; i < block.Length; i++)
                        block[i] = BuildRow(revisionChildren.Children[i], namesCache, xlinkWriter);

                    result.Add(block);
                }

                xlinkWriter.Commit();
            }
            catch
            {
                xlinkWriter.Rollback();
                throw;
            }

            return result;
        }

        static ChildItemRow BuildRow(
            ChildItem child,
            ThreadSafeBidirectionalCache<string, uint> namesCache,
            XlinkWriter xlinkWriter)
        {
            uint nameOffset;
            // The name offset is only looked up here, never added, so a name not yet in the cache
            // stops the whole batch with NotSupportedException.
            if (!namesCache.TryGetDirect(child.Name, out nameOffset))
                throw new System.NotSupportedException(
                    string.Format("Name '{0}' not found in the names cache", child.Name));

            ChildItemRow row = new ChildItemRow();
            row.NameOffset = nameOffset;
            row.ItemFSProtection = child.ItemFSProtection;

            if (ChildXlink.IsChildXlinkInfo(child))
            {
                // For an xlink the row keeps what the xlink writer returns in RevisionId, and
                // ChildItemReader turns such a row into an XlinkTreeNode.
                row.RevisionId = xlinkWriter.Write(ChildXlink.GetXlink(child));
                row.Type = (byte)ChildType.Xlink;
                return row;
            }

            row.RevisionId = (int)child.FileRevisionId;
            row.Type = (byte)(child.IsDirectory ? ChildType.Directory : ChildType.File);
            return row;
        }
    }
}
