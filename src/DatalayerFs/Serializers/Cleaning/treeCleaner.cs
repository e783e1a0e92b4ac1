/*
 * Copies the trees of referenced objects from a source tree file into a destination, driven by the
 * tree index. The index is filtered first, which gives the source offsets of kept trees in index
 * order. Each of those trees, a child count followed by that many fixed-size child rows, is copied
 * contiguously while an old-to-new offset dictionary is built. Finally the copied index rows are
 * rewritten in place with the new offsets, and trees not named by a kept index row are not copied.
 */
using System;
using System.Collections.Generic;


namespace DatalayerFs.Serializers.Cleaning
{
    public static class TreeCleaner
    {
        public static void CleanTreesFiles(
            IMemoryMappedStorageFile srcTrees,
            IMemoryMappedStorageFile srcTreeIdx,
            IMemoryMappedStorageFile dstTrees,
            IMemoryMappedStorageFile dstTreeIdx,
            ReferencedObjectsCache referencedObjectsCache)
        {
            IList<long> validTreeOffsets = CleanTreesIndex(srcTreeIdx, dstTreeIdx, referencedObjectsCache);

            Dictionary<long, long> validTreeOffsetMappings = CleanTrees(validTreeOffsets, srcTrees, dstTrees);

            UpdateIndexOffsets(validTreeOffsetMappings, dstTreeIdx);
        }

        /// <summary>
        /// Keeps index rows whose Id is non-negative and referenced, and returns their tree offsets
        /// in the order the rows appear, using the reserve-then-truncate pattern.
        /// </summary>
        static unsafe IList<long> CleanTreesIndex(
            IMemoryMappedStorageFile srcTreeIdx,
            IMemoryMappedStorageFile dstTreeIdx,
            ReferencedObjectsCache referencedObjectsCache)
        {
            var srcBaseAddress = srcTreeIdx.AcquireReadPointer(out long srcReadableLength);

            var dstBaseAddress = dstTreeIdx.AcquireAppendPointer(
                srcReadableLength - CommonFormatSizes.BaseHeaderStructSize, out long dstCurrentLength);

            var dstTreeIdxLength = 0L;

            var validOffsets = new List<long>();

            try
            {
                var dstRby = (IdOffsetIndexRow*)(dstBaseAddress + dstCurrentLength);

                for (long offset = CommonFormatSizes.BaseHeaderStructSize;
                     offset < srcReadableLength;
                     offset += CommonFormatSizes.IdOffsetIndexStructSize)
                {
                    IdOffsetIndexRow indexRow = *(IdOffsetIndexRow*)(srcBaseAddress + offset);

                    if (indexRow.Id < 0)
                        continue;

                    if (!referencedObjectsCache.IsIdReferenced(indexRow.Id))
                        continue;

                    validOffsets.Add(indexRow.Offset);

                    *dstRby = indexRow;
                    dstRby += 1;

                    dstTreeIdxLength += CommonFormatSizes.IdOffsetIndexStructSize;
                }
            }
            catch
            {
                mLog.DebugFormat(
                    "Could not clean {0}. The file might be corrupt, or the machine could have run out of space.",
                    srcTreeIdx.FilePath);

                dstTreeIdxLength = 0L;

                throw; 
            }
            finally
            {
                srcTreeIdx.ReleaseReadPointer();

                dstTreeIdx.ReleaseAppendPointer(dstTreeIdxLength);
            }

            dstTreeIdx.Truncate(dstCurrentLength + dstTreeIdxLength);

            return validOffsets;
        }

        /// <summary>
        /// Copies variable-length trees one after another into the destination. Source trees are
        /// found by absolute offset, so each iteration starts its cursor from the source base
        /// instead of continuing from the previous tree.
        /// </summary>
        static unsafe Dictionary<long, long> CleanTrees(
            IList<long> validTreeOffsets,
            IMemoryMappedStorageFile srcTrees,
            IMemoryMappedStorageFile dstTrees)
        {
            var srcBaseAddress = srcTrees.AcquireReadPointer(out long srcReadableLength);

            var dstBaseAddress = dstTrees.AcquireAppendPointer(
                srcReadableLength - CommonFormatSizes.BaseHeaderStructSize, out long dstCurrentLength);

            var offsetMappings = new Dictionary<long, long>();

            var dstTreeLength = 0L;

            try
            {
                // Moves the write position past the destination's existing content once; from then
                // on it advances by every byte written.
                dstBaseAddress += dstCurrentLength;

                for (int treeIdx = 0; treeIdx < validTreeOffsets.Count; treeIdx++)
                {
                    long treeOffset = validTreeOffsets[treeIdx];

                    byte* srcCursor = srcBaseAddress;

                    // The new offset is BaseHeaderStructSize plus the bytes written so far.
                    // Example: the first tree maps to BaseHeaderStructSize; if it has 2 children,
                    // the second maps to BaseHeaderStructSize + TreeHeaderSize + 2 ×
                    // ChildItemStructSize. Dictionary.Add throws ArgumentException if a source
                    // offset repeats, and the catch rethrows it.
                    offsetMappings.Add(treeOffset, CommonFormatSizes.BaseHeaderStructSize + dstTreeLength);

                    srcCursor += treeOffset;

                    // The child count is read as an int at the start of the tree header and
                    // decides how many child rows follow; a count of zero copies only the header.
                    int childLength = *(int*)(srcCursor);

                    int* dstChildLength = (int*)dstBaseAddress;

                    *dstChildLength = childLength;

                    dstTreeLength += CommonFormatSizes.TreeHeaderSize;

                    srcCursor += CommonFormatSizes.TreeHeaderSize;

                    dstBaseAddress += CommonFormatSizes.TreeHeaderSize;

                    for (int childIdx = 0; childIdx < childLength; childIdx++)
                    {
                        DatalayerFs.Serializers.Tree.ChildItemRow* dstChild = (DatalayerFs.Serializers.Tree.ChildItemRow*)dstBaseAddress;

                        DatalayerFs.Serializers.Tree.ChildItemRow child = *(DatalayerFs.Serializers.Tree.ChildItemRow*)srcCursor;

                        *dstChild = child;

                        dstTreeLength += CommonFormatSizes.ChildItemStructSize;
                        srcCursor += CommonFormatSizes.ChildItemStructSize;
                        dstBaseAddress += CommonFormatSizes.ChildItemStructSize;
                    }
                }
            }
            catch
            {
                mLog.DebugFormat(
                    "Could not clean {0}. The file might be corrupt, or the machine could have run out of space.",
                    srcTrees.FilePath);

                // On failure the append pointer is released with zero length rather than the
                // partial count.
                dstTreeLength = 0L;

                throw;
            }
            finally
            {
                srcTrees.ReleaseReadPointer();

                dstTrees.ReleaseAppendPointer(dstTreeLength);
            }

            dstTrees.Truncate(dstTreeLength + dstCurrentLength);

            return offsetMappings;
        }

        /// <summary>
        /// Rewrites every index row in place: the offset field, after IdOffsetIndexRowIdLength
        /// bytes, is replaced through the dictionary, and an offset with no entry throws while the
        /// edit pointer is still released.
        /// </summary>
        static unsafe void UpdateIndexOffsets(
           IDictionary<long, long> offsetsMapping,
           IMemoryMappedStorageFile dstTreeIdx)
        {
            var baseAddress = dstTreeIdx.AcquireEditPointer(out long readableLength);

            try
            {
                for (long mappingOffset = CommonFormatSizes.BaseHeaderStructSize;
                    mappingOffset < readableLength;
                    mappingOffset += CommonFormatSizes.IdOffsetIndexStructSize)
                {
                    long* treeOffset = (long*)(
                        baseAddress + mappingOffset + CommonFormatSizes.IdOffsetIndexRowIdLength);

                    if (!offsetsMapping.TryGetValue(*treeOffset, out long newOffset))
                    {
                        throw new Exception(
                            string.Format(
                                "The offset {0} was not found inside the 'tree.idx' mappings dictionary.",
                                *treeOffset));
                    }

                    *treeOffset = newOffset;
                }
            }
            finally
            {
                dstTreeIdx.ReleaseEditPointer();
            }
        }

        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("jetcleaner");
    }
}
