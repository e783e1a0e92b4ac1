/*
 * Scans a memory-mapped branch file row by row, starting right after the file header and stepping
 * by BranchRow.StructSize. Every scan skips rows with a negative Id, and a null condition matches
 * every remaining row. Read collects all matches, ReadFirst returns the first matching row or
 * BranchRow.Empty, and FindBranchOffset returns the first match's byte offset or -1. Each scan
 * releases the read pointer in a finally block.
 */
using System.Collections.Generic;

using Codice.LogWrapper;

namespace DatalayerFs.Serializers
{
    public static class BranchReader
    {
        public static List<BranchRow> ReadAll(IMemoryMappedStorageFile file)
        {
            return Read(null, file);
        }

        internal static unsafe List<BranchRow> Read(IFindCondition<BranchRow> condition, IMemoryMappedStorageFile file)
        {
            var result = new List<BranchRow>();

            long fileSize;
            byte * ptrFile = file.AcquireReadPointer(out fileSize);
            try
            {
                const long firstIndex = FileHeader.StructSize;
                for (long index = firstIndex; index < fileSize; index += BranchRow.StructSize)
                {
                    BranchRow * scanned = (BranchRow*)(ptrFile + index);
                    if (scanned->Id < 0)
                        continue;

                    // A branch that is its own parent is logged as corrupted and left out; only
                    // this full read applies that check, while ReadFirst and FindBranchOffset do
                    // not.
                    if (scanned->Id == scanned->ParentId)
                    {
                        mLog.ErrorFormat("Corrupted branch at offset {0}.", index);
                        continue;
                    }

                    if (condition != null && !condition.Matches(ref *scanned))
                        continue;

                    // Dereferencing copies the row out of the mapping, so the results stay usable
                    // after the read pointer is released.
                    result.Add(*scanned);
                }
            }
            finally
            {
                file.ReleaseReadPointer();
            }

            return result;
        }

        public static unsafe BranchRow ReadFirst(IFindCondition<BranchRow> condition, IMemoryMappedStorageFile file)
        {
            long fileSize;
            byte * ptrFile = file.AcquireReadPointer(out fileSize);
            try
            {
                const long firstIndex = FileHeader.StructSize;
                for (long index = firstIndex; index < fileSize; index += BranchRow.StructSize)
                {
                    BranchRow * scanned = (BranchRow*)(ptrFile + index);
                    if (scanned->Id < 0)
                        continue;

                    if (condition != null && !condition.Matches(ref *scanned))
                        continue;

                    return *scanned;
                }
                return BranchRow.Empty;
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }

        internal static unsafe long FindBranchOffset(IFindCondition<BranchRow> condition, IMemoryMappedStorageFile file)
        {
            long fileSize;
            byte * ptrFile = file.AcquireReadPointer(out fileSize);
            try
            {
                const long firstIndex = FileHeader.StructSize;
                for (long index = firstIndex; index < fileSize; index += BranchRow.StructSize)
                {
                    BranchRow * scanned = (BranchRow*)(ptrFile + index);
                    if (scanned->Id < 0)
                        continue;

                    if (condition != null && !condition.Matches(ref *scanned))
                        continue;

                    // The offset is counted from the start of the file: with a header of H bytes,
                    // the third row is at H + 104, two 52-byte rows in.
                    return index;
                }

                return -1;
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }

		static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
