/*
 * Copies the 53-byte changeset rows whose id is non-negative from the source file to the
 * destination, recording each kept row's id and ChangesetId in the referenced-objects cache for
 * later checks. It follows the same reserve, copy, release and truncate sequence as the other
 * table cleaners, skipping the 10-byte header.
 */
using Codice.LogWrapper;


namespace DatalayerFs.Serializers.Cleaning
{
    public class ChangesetCleaner
    {
        public static unsafe void CleanChangesetsFile(
            IMemoryMappedStorageFile srcChangesets,
            IMemoryMappedStorageFile dstChangesets,
            ReferencedObjectsCache referencedObjectsCache)
        {
            long srcLength;
            byte* srcChangesetsPtr = srcChangesets.AcquireReadPointer(
                out srcLength);

            long dstAppendOffset;
            byte* dstChangesetsPtr = dstChangesets.AcquireAppendPointer(
                srcLength - 10, out dstAppendOffset);

            long appendedDataLength = 0L;

            try
            {
                ChangesetRow* dstPtr = (ChangesetRow*)(
                    dstChangesetsPtr + dstAppendOffset);

                for (long srcPos = 10;
                    srcPos < srcLength;
                    srcPos += 53)
                {
                    ChangesetRow srcRow = *((ChangesetRow*)(srcChangesetsPtr + srcPos));

                    if (srcRow.Id < 0)
                        continue;

                    referencedObjectsCache.AddReferencedId(srcRow.Id);
                    // Kept rows feed two separate lookups: the row id goes through AddReferencedId
                    // and the ChangesetId through AddReferencedCsetId.
                    referencedObjectsCache.AddReferencedCsetId(srcRow.ChangesetId);

                    *dstPtr = srcRow;

                    dstPtr++;

                    appendedDataLength += 53;
                }
            }
            catch
            {
                mLog.DebugFormat(
                    "Could not clean {0}. The file might be corrupt, " +
                    "or the machine could have run out of space.",
                    srcChangesets.FilePath);

                appendedDataLength = 0;
                throw;
            }
            finally
            {
                srcChangesets.ReleaseReadPointer();
                dstChangesets.ReleaseAppendPointer(appendedDataLength);
            }

            // Runs only when the copy succeeded, and trims the destination to its append offset
            // plus 53 bytes per kept row.
            dstChangesets.Truncate(dstAppendOffset + appendedDataLength);
        }

        static ILog mLog = LogManager.GetLogger("jetcleaner");
    }
}
