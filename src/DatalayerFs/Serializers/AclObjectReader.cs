/*
 * Scans a file of fixed-size object rows and reads only the leading AclObjectRow fields of each
 * row. Scan walks the rows from the end of the file header, in steps of the row size given for
 * that file. It skips rows with a negative id or rows the condition rejects, and passes each match
 * and its offset to a callback that returns whether to go on. Read collects every match, while
 * ReadFirst and ReadOffset stop at the first one.
 */
using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads the leading fields (AclObjectRow) of the rows of the objects that carry an ACL; each
    /// file has its own row size.
    /// </summary>
    public static class AclObjectReader
    {
        internal static List<AclObjectRow> Read(
            IFindCondition<AclObjectRow> condition, int structSize, IMemoryMappedStorageFile file)
        {
            List<AclObjectRow> result = new List<AclObjectRow>();
            Scan(condition, structSize, file, (offset, row) => { result.Add(row); return true; });
            return result;
        }

        internal static AclObjectRow ReadFirst(
            IFindCondition<AclObjectRow> condition, int structSize, IMemoryMappedStorageFile file)
        {
            AclObjectRow result = AclObjectRow.Empty;
            // Returning false stops the scan at the first match; with no match, the Empty row with
            // id -1 is returned.
            Scan(condition, structSize, file, (offset, row) => { result = row; return false; });
            return result;
        }

        /// <summary>
        /// Returns the offset of the object's row, or -1.
        /// </summary>
        internal static long ReadOffset(int objId, int structSize, IMemoryMappedStorageFile file)
        {
            long result = -1;
            Scan(new FindConditions.FindByAclObjectId(objId), structSize, file,
                (offset, row) => { result = offset; return false; });
            return result;
        }

        static unsafe void Scan(
            IFindCondition<AclObjectRow> condition,
            int structSize,
            IMemoryMappedStorageFile file,
            System.Func<long, AclObjectRow, bool> onMatch)
        {
            long fileSize;
            byte* ptrFile = file.AcquireReadPointer(out fileSize);
            try
            {
                // The loop stops before a partial row. With a row size of 20, a row that starts 10
                // bytes before the end of the file is never read.
                for (long index = FileHeader.StructSize; index + structSize <= fileSize; index += structSize)
                {
                    AclObjectRow* scanned = (AclObjectRow*)(ptrFile + index);
                    if (scanned->Id < 0)
                        continue;

                    if (condition != null && !condition.Matches(ref *scanned))
                        continue;

                    if (!onMatch(index, *scanned))
                        return;
                }
            }
            finally
            {
                // The pointer is released in finally, so this also happens when onMatch stops the
                // scan early or throws.
                file.ReleaseReadPointer();
            }
        }
    }
}
