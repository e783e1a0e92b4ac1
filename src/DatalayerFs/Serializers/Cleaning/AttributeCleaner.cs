/*
 * Cleans an attributes table in two passes. First, rows with a non-negative id are copied to the
 * destination table and their ids are recorded in the referenced-objects cache. Then the names
 * those rows point to are copied to a new names file, and each copied row is patched to point at
 * its name's new offset. The first pass returns the surviving rows' old name offsets in row order,
 * and the second pass relies on that order matching the order of rows in the destination.
 */
using System.Collections.Generic;

using Codice.LogWrapper;

using DatalayerFs.Serializers.Names;

namespace DatalayerFs.Serializers.Cleaning
{
    public static class AttributeCleaner
    {
        public static void CleanAttributesFiles(
            IMemoryMappedStorageFile srcAttrs,
            LockedStorageFile srcNames,
            IMemoryMappedStorageFile dstAttrs,
            LockedStorageFile dstNames,
            ReferencedObjectsCache referencedObjectsCache)
        {
            // Must run before the name pass, which edits the rows this call has already copied and
            // truncated into place.
            IEnumerable<long> validOffsets = CleanAttributes(
                srcAttrs, dstAttrs, referencedObjectsCache);

            CleanAttributesNames(validOffsets, dstAttrs, srcNames, dstNames);
        }

        private static unsafe IEnumerable<long> CleanAttributes(
            IMemoryMappedStorageFile srcAttrs,
            IMemoryMappedStorageFile dstAttrs,
            ReferencedObjectsCache referencedObjectsCache)
        {
            long srcLength;
            byte* srcAttrsPtr = srcAttrs.AcquireReadPointer(out srcLength);

            long dstAppendOffset;
            byte* dstAttrsPtr = dstAttrs.AcquireAppendPointer(
                srcLength - 10, out dstAppendOffset);

            long appendedDataLength = 0L;
            List<long> validOffsets = new List<long>();

            try
            {
                AttributeRow* dstPtr = (AttributeRow*)(dstAttrsPtr + dstAppendOffset);

                for (long srcPos = 10;
                    srcPos < srcLength;
                    srcPos += 44)
                {
                    AttributeRow srcRow = *((AttributeRow*)(srcAttrsPtr + srcPos));

                    if (srcRow.Id < 0)
                        continue;

                    // Recording the id lets later checks against this cache, such as the
                    // attribute-realization cleaner's AttributeId test, tell that this attribute
                    // was kept.
                    referencedObjectsCache.AddReferencedId(srcRow.Id);

                    // One entry per kept row, duplicates included, so an entry's index matches its
                    // row's position among the copied rows.
                    validOffsets.Add(srcRow.NameOffset);

                    *dstPtr = srcRow;

                    dstPtr++;

                    appendedDataLength += 44;
                }
            }
            catch
            {
                mLog.DebugFormat(
                    "Could not clean {0}. The file might be corrupt, " +
                    "or the machine could have run out of space.",
                    srcAttrs.FilePath);

                appendedDataLength = 0;
                throw;
            }
            finally
            {
                srcAttrs.ReleaseReadPointer();
                dstAttrs.ReleaseAppendPointer(appendedDataLength);
            }

            dstAttrs.Truncate(dstAppendOffset + appendedDataLength);

            return validOffsets;
        }

        private static unsafe void CleanAttributesNames(
            IEnumerable<long> validOffsets,
            IMemoryMappedStorageFile dstAttrs,
            LockedStorageFile srcNames,
            LockedStorageFile dstNames)
        {
            // Reads one name per valid offset in the same order, then writes them to the
            // destination names file; the rewrite below pairs the returned offsets with rows by
            // index.
            List<string> names = NameReader.ReadNamesList(validOffsets, srcNames);

            List<long> newOffsets = NameWriter.Write(names, dstNames);

            long dstAttrsLength;
            int offsetsIdx = 0;

            byte* dstAttrsPtr = dstAttrs.AcquireEditPointer(out dstAttrsLength);

            try
            {
                // Walks every row from the 10-byte header on and assigns new offsets by position,
                // so the destination must hold only the rows copied above. The name offset is the
                // 8-byte field at byte 36 of each 44-byte row, for example at byte 90 for the
                // second row.
                for (long dstPos = 10;
                    dstPos < dstAttrsLength;
                    dstPos += 44)
                {
                    long* pNameOffset = (long*)(dstAttrsPtr + dstPos +
                        36);

                    *pNameOffset = newOffsets[offsetsIdx++];
                }
            }
            finally
            {
                dstAttrs.ReleaseEditPointer();
            }
        }

        static ILog mLog = LogManager.GetLogger("jetcleaner");
    }
}
