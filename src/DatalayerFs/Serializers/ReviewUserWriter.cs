/*
 * Writes review-user rows to a memory-mapped file and deletes rows matching a condition.
 * FixedRowFile handles the row layout and the search, and ObjectRemover does the removal.
 */
using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    public static class ReviewUserWriter
    {
        public static void Write(ref ReviewUserRow row, IMemoryMappedStorageFile file)
        {
            FixedRowFile<ReviewUserRow>.Write(ref row, file);
        }

        /// <summary>
        /// Deletes the first matching row only, or every matching row.
        /// </summary>
        public static void Delete(
            IFindCondition<ReviewUserRow> condition, IMemoryMappedStorageFile file, bool bOnlyFirst)
        {
            // With bOnlyFirst, only the single offset from FindOffset goes to ObjectRemover;
            // otherwise every offset from FindOffsets does.
            if (bOnlyFirst)
            {
                ObjectRemover.Delete(FixedRowFile<ReviewUserRow>.FindOffset(condition, file), file);
                return;
            }

            ObjectRemover.DeleteMany(FixedRowFile<ReviewUserRow>.FindOffsets(condition, file), file);
        }
    }
}
