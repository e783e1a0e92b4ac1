/*
 * Copies the fixed-size rows of two ACL tables from a source storage file into a destination,
 * dropping every row whose id is negative. Both methods follow one sequence: map the source for
 * reading, reserve destination space for all rows after the 10-byte header, copy the kept rows
 * back to back, release both mappings, then truncate the destination to the bytes actually
 * written. Unlike the other cleaners here, neither method reads or feeds the referenced-objects
 * cache.
 */
using Codice.LogWrapper;


namespace DatalayerFs.Serializers.Cleaning
{
    public static class AclCleaner
    {
        public static unsafe void CleanAclEntriesFile(
            IMemoryMappedStorageFile srcAcls,
            IMemoryMappedStorageFile dstAcls)
        {
            long srcLength;
            byte* srcAclsPtr = srcAcls.AcquireReadPointer(out srcLength);

            long dstAppendOffset;
            // Reserves the source length minus its 10-byte header, the most the copy can need when
            // no row is dropped; a 94-byte source reserves 84 bytes, three 28-byte rows.
            byte* dstAclsPtr = dstAcls.AcquireAppendPointer(
                srcLength - 10, out dstAppendOffset);

            long appendedDataLength = 0L;

            try
            {
                AclEntryRow* dstPtr = (AclEntryRow*)(dstAclsPtr + dstAppendOffset);

                // Rows are 28 bytes each and start after the 10-byte header; a source of 10 bytes
                // or less runs no iteration and appends nothing.
                for (long srcPos = 10;
                    srcPos < srcLength;
                    srcPos += 28)
                {
                    AclEntryRow srcRow = *((AclEntryRow*)(srcAclsPtr + srcPos));

                    if (srcRow.Id < 0)
                        continue;

                    *dstPtr = srcRow;
                    dstPtr++;

                    appendedDataLength += 28;
                }
            }
            catch
            {
                mLog.DebugFormat(
                    "Could not clean {0}. The file might be corrupt, " +
                    "or the machine could have run out of space.",
                    srcAcls.FilePath);

                // Zeroed so the finally block releases the append pointer as having written
                // nothing; the rethrow then skips the Truncate below.
                appendedDataLength = 0;
                throw;
            }
            finally
            {
                srcAcls.ReleaseReadPointer();
                dstAcls.ReleaseAppendPointer(appendedDataLength);
            }

            // Cuts off the reserved space that dropped rows left unused, so the destination ends
            // right after the last copied row.
            dstAcls.Truncate(dstAppendOffset + appendedDataLength);
        }

        public static unsafe void CleanAclInheritanceEntriesFile(
            IMemoryMappedStorageFile srcAclInher,
            IMemoryMappedStorageFile dstAclInher)
        {
            long srcLength;
            byte* srcAclInherPtr = srcAclInher.AcquireReadPointer(out srcLength);

            long dstAppendOffset;
            byte* dstAclInherPtr = dstAclInher.AcquireAppendPointer(
                srcLength - 10, out dstAppendOffset);

            long appendedDataLength = 0L;

            try
            {
                AclInheritanceEntryRow* dstPtr =
                    (AclInheritanceEntryRow*)(dstAclInherPtr + dstAppendOffset);

                // Inheritance rows are 12 bytes, and each is kept or dropped by the sign of
                // EntryId rather than an Id field.
                for (long srcPos = 10;
                    srcPos < srcLength;
                    srcPos += 12)
                {
                    AclInheritanceEntryRow srcRow = *((AclInheritanceEntryRow*)
                        (srcAclInherPtr + srcPos));

                    if (srcRow.EntryId < 0)
                        continue;

                    *dstPtr = srcRow;
                    dstPtr++;

                    appendedDataLength += 12;
                }
            }
            catch
            {
                mLog.DebugFormat(
                    "Could not clean {0}. The file might be corrupt, " +
                    "or the machine could have run out of space.",
                    srcAclInher.FilePath);

                appendedDataLength = 0;
                throw;
            }
            finally
            {
                srcAclInher.ReleaseReadPointer();
                dstAclInher.ReleaseAppendPointer(appendedDataLength);
            }

            dstAclInher.Truncate(dstAppendOffset + appendedDataLength);
        }

        static ILog mLog = LogManager.GetLogger("jetcleaner");
    }
}
