/*
 * Reads changeset rows from the fixed-row file by handing each call to FixedRowFile, which scans
 * the rows after the header and skips any with a negative id. Lookups that find nothing return
 * ChangesetRow.Empty, or -1 for an offset.
 */
using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    public static class ChangesetReader
    {
        public static List<ChangesetRow> ReadAll(IMemoryMappedStorageFile file)
        {
            // A null condition matches every live row.
            return Read(null, file);
        }

        internal static List<ChangesetRow> Read(IFindCondition<ChangesetRow> condition, IMemoryMappedStorageFile file)
        {
            return FixedRowFile<ChangesetRow>.Read(condition, file);
        }

        public static ChangesetRow ReadFirst(IFindCondition<ChangesetRow> condition, IMemoryMappedStorageFile file)
        {
            return FixedRowFile<ChangesetRow>.ReadFirst(condition, file, ChangesetRow.Empty);
        }

        internal static ChangesetRow Select(ISelectFunction<ChangesetRow> select, IMemoryMappedStorageFile file)
        {
            // The select function compares each live row against the running result, which starts
            // as the empty row.
            return FixedRowFile<ChangesetRow>.Select(select, file, ChangesetRow.Empty);
        }

        internal static int Count(IMemoryMappedStorageFile file)
        {
            return FixedRowFile<ChangesetRow>.Count(file);
        }

        /// <summary>
        /// Returns the offset of the changeset row with the object id, or -1.
        /// </summary>
        internal static long ReadOffsetByObjectId(int objId, IMemoryMappedStorageFile file)
        {
            return FixedRowFile<ChangesetRow>.FindOffset(
                new FindConditions.FindByChangesetObjectId(objId), file);
        }
    }
}
