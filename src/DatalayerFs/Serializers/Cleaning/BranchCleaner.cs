/*
 * Cleans a branches table and its names file in two passes, the same way as the attributes
 * cleaner. Rows with a non-negative id are copied back to back into the destination and their ids
 * recorded in the referenced-objects cache. Then the names those rows point to are copied to the
 * destination names file, and each copied row's name offset is rewritten to the new location. The
 * name pass pairs rows with new offsets by position, so it depends on the first pass returning one
 * offset per kept row, in row order.
 */
using System.Collections.Generic;

using Codice.LogWrapper;

using DatalayerFs.Serializers.Names;

namespace DatalayerFs.Serializers.Cleaning
{
    public static class BranchCleaner
    {
        public static void CleanBranchesFiles(
            IMemoryMappedStorageFile srcBranches,
            LockedStorageFile srcNames,
            IMemoryMappedStorageFile dstBranches,
            LockedStorageFile dstNames,
            ReferencedObjectsCache referencedObjectsCache)
        {
            IEnumerable<long> validNameOffsets = CleanBranches(
                srcBranches, dstBranches, referencedObjectsCache);

            CleanBranchNames(validNameOffsets, dstBranches, srcNames, dstNames);
        }

        private static unsafe IEnumerable<long> CleanBranches(
            IMemoryMappedStorageFile srcBranches,
            IMemoryMappedStorageFile dstBranches,
            ReferencedObjectsCache referencedObjectsCache)
        {
            long srcLength;
            byte* srcBranchesPtr = srcBranches.AcquireReadPointer(out srcLength);

            long dstAppendOffset;
            // Reserves room for every source row after the 10-byte header; Truncate later trims it
            // to the rows actually kept.
            byte* dstBranchesPtr = dstBranches.AcquireAppendPointer(
                srcLength - 10, out dstAppendOffset);

            long appendedDataLength = 0L;
            List<long> validNameOffsets = new List<long>();

            try
            {
                BranchRow* dstPtr = (BranchRow*)(dstBranchesPtr + dstAppendOffset);

                for (long srcPos = 10;
                    srcPos < srcLength;
                    srcPos += 52)
                {
                    BranchRow srcRow = *((BranchRow*)(srcBranchesPtr + srcPos));

                    if (srcRow.Id < 0)
                        continue;

                    referencedObjectsCache.AddReferencedId(srcRow.Id);

                    // Added once per kept row even when two branches share an offset, which keeps
                    // the list index equal to the row's position in the destination.
                    validNameOffsets.Add(srcRow.NameOffset);

                    *dstPtr = srcRow;

                    dstPtr++;

                    appendedDataLength += 52;
                }
            }
            catch
            {
                mLog.DebugFormat(
                    "Could not clean {0}. The file might be corrupt, " +
                    "or the machine could have run out of space.",
                    srcBranches.FilePath);

                // Reporting zero appended bytes on failure means the partial copy is not counted,
                // and the rethrow skips the Truncate.
                appendedDataLength = 0;
                throw;
            }
            finally
            {
                srcBranches.ReleaseReadPointer();
                dstBranches.ReleaseAppendPointer(appendedDataLength);
            }

            dstBranches.Truncate(dstAppendOffset + appendedDataLength);

            return validNameOffsets;
        }

        private static unsafe void CleanBranchNames(
            IEnumerable<long> validNameOffsets,
            IMemoryMappedStorageFile dstBranches,
            LockedStorageFile srcNames,
            LockedStorageFile dstNames)
        {
            List<string> names = NameReader.ReadNamesList(validNameOffsets, srcNames);

            List<long> newOffsets = NameWriter.Write(names, dstNames);

            long dstBranchesLength;
            int offsetsIdx = 0;

            byte* dstBranchesPtr = dstBranches.AcquireEditPointer(
                out dstBranchesLength);

            try
            {
                for (long dstPos = 10;
                    dstPos < dstBranchesLength;
                    dstPos += 52)
                {
                    // The name offset sits at byte 36 of each 52-byte row; for the third row that
                    // is byte 10 + 104 + 36 = 150.
                    long* pNameOffset = (long*)(dstBranchesPtr + dstPos +
                        36);

                    *pNameOffset = newOffsets[offsetsIdx++];
                }
            }
            finally
            {
                dstBranches.ReleaseEditPointer();
            }
        }

        static ILog mLog = LogManager.GetLogger("jetcleaner");
    }
}
