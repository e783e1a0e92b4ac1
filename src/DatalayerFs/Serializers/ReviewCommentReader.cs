/*
 * Reads review comment rows from a memory-mapped file of fixed-size records through FixedRowFile:
 * by condition, by first match, or as the offset of one comment.
 */
using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    public static class ReviewCommentReader
    {
        public static List<ReviewCommentRow> ReadAll(IMemoryMappedStorageFile file)
        {
            return Read(null, file);
        }

        internal static List<ReviewCommentRow> Read(
            IFindCondition<ReviewCommentRow> condition, IMemoryMappedStorageFile file)
        {
            return FixedRowFile<ReviewCommentRow>.Read(condition, file);
        }

        public static ReviewCommentRow ReadFirst(
            IFindCondition<ReviewCommentRow> condition, IMemoryMappedStorageFile file)
        {
            // ReviewCommentRow.Empty is supplied as the row for no match, and it can be tested
            // with IsEmpty.
            return FixedRowFile<ReviewCommentRow>.ReadFirst(condition, file, ReviewCommentRow.Empty);
        }

        /// <summary>
        /// Returns the offset of the comment row, or -1.
        /// </summary>
        internal static long ReadFirstOffset(int reviewCommentId, IMemoryMappedStorageFile file)
        {
            // This is the offset ReviewCommentWriter.Update passes to FixedRowFile.Update to
            // overwrite the row in place.
            return FixedRowFile<ReviewCommentRow>.FindOffset(
                new FindConditions.FindByReviewCommentId(reviewCommentId), file);
        }
    }
}
