using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    public static class ReviewCommentWriter
    {
        public static void Write(ref ReviewCommentRow row, IMemoryMappedStorageFile file)
        {
            FixedRowFile<ReviewCommentRow>.Write(ref row, file);
        }

        /// <summary>
        /// Overwrites the stored row with the same id; a comment not found is left alone.
        /// </summary>
        public static void Update(ref ReviewCommentRow row, IMemoryMappedStorageFile file)
        {
            long offset = ReviewCommentReader.ReadFirstOffset(row.Id, file);
            if (offset == -1)
                return;

            FixedRowFile<ReviewCommentRow>.Update(offset, ref row, file);
        }

        internal static void UpdateAppliedInChangesetId(int commentId, int csetId, IMemoryMappedStorageFile file)
        {
            FixedRowFile<ReviewCommentRow>.UpdateField(
                new FindConditions.FindByReviewCommentId(commentId),
                AppliedInChangesetFieldOffset, csetId, file);
        }

        /// <summary>
        /// The comments applied in a changeset being removed are applied in none.
        /// </summary>
        internal static void ResetAppliedInChangesetId(int csetId, IMemoryMappedStorageFile file)
        {
            FixedRowFile<ReviewCommentRow>.UpdateField(
                new FindByAppliedInChangeset(csetId), AppliedInChangesetFieldOffset, -1, file);
        }

        /// <summary>
        /// Deletes the matching comments and returns their ids, so their texts can go too.
        /// </summary>
        internal static HashSet<int> Delete(IFindCondition<ReviewCommentRow> condition, IMemoryMappedStorageFile file)
        {
            HashSet<int> result = new HashSet<int>();
            foreach (ReviewCommentRow row in FixedRowFile<ReviewCommentRow>.Read(condition, file))
                result.Add(row.Id);

            ObjectRemover.DeleteMany(FixedRowFile<ReviewCommentRow>.FindOffsets(condition, file), file);
            return result;
        }

        class FindByAppliedInChangeset : IFindCondition<ReviewCommentRow>
        {
            internal FindByAppliedInChangeset(int csetId)
            {
                mCsetId = csetId;
            }

            bool IFindCondition<ReviewCommentRow>.Matches(ref ReviewCommentRow current)
            {
                return current.AppliedInChangesetId == mCsetId;
            }

            readonly int mCsetId;
        }

        /// <summary>
        /// 4 + 16 + 4 + 8 + 8 + 4 + 4 + 4 + 4 + 1 = 57; the last field of the row.
        /// </summary>
        const int AppliedInChangesetFieldOffset = ReviewCommentRow.StructSize - sizeof(int);
    }
}
