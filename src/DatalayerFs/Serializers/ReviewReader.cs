/*
 * Reads review rows from a memory-mapped file of fixed-size records through FixedRowFile. It
 * returns all rows, rows by condition, the first match with ReviewRow.Empty as the no-match row,
 * or the offset of one review by id.
 */
using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    public static class ReviewReader
    {
        public static List<ReviewRow> ReadAll(IMemoryMappedStorageFile file)
        {
            // ReadAll is Read with a null condition.
            return Read(null, file);
        }

        internal static List<ReviewRow> Read(IFindCondition<ReviewRow> condition, IMemoryMappedStorageFile file)
        {
            return FixedRowFile<ReviewRow>.Read(condition, file);
        }

        public static ReviewRow ReadFirst(IFindCondition<ReviewRow> condition, IMemoryMappedStorageFile file)
        {
            return FixedRowFile<ReviewRow>.ReadFirst(condition, file, ReviewRow.Empty);
        }

        /// <summary>
        /// Returns the offset of the review row, or -1.
        /// </summary>
        internal static long ReadOffset(int reviewId, IMemoryMappedStorageFile file)
        {
            return FixedRowFile<ReviewRow>.FindOffset(new FindConditions.FindByReviewId(reviewId), file);
        }
    }
}
