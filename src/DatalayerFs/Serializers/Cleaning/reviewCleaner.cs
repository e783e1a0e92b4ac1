/*
 * Copies code reviews, their user rows and their titles into destination files, keeping each
 * review whose target id is referenced either as an object or as a changeset. CleanReviews must
 * run before CleanReviewUsers, because it adds each kept review's id to the cache, and that is the
 * test user rows must pass. Titles live in a separate file, addressed by offset. The kept reviews'
 * title offsets are collected in row order, those titles are copied to the new titles file, and
 * the new offsets are written back into the destination rows in the same order.
 */
using System.Collections.Generic;

using Codice.CM.Common.Serialization;

using DatalayerFs.Serializers.Names;

namespace DatalayerFs.Serializers.Cleaning
{
    public static class ReviewCleaner
    {
        public static void CleanReviewFiles(
            IMemoryMappedStorageFile srcReviews,
            IMemoryMappedStorageFile srcReviewUsers,
            LockedStorageFile srcTitles,
            IMemoryMappedStorageFile dstReviews,
            IMemoryMappedStorageFile dstReviewUsers,
            LockedStorageFile dstTitles,
            ReferencedObjectsCache referencedObjectsCache)
        {
            IEnumerable<long> validRevisionOffsets = CleanReviews(
                srcReviews, dstReviews, referencedObjectsCache);

            CleanReviewUsers(srcReviewUsers, dstReviewUsers, referencedObjectsCache);

            CleanReviewTitles(validRevisionOffsets, dstReviews, srcTitles, dstTitles);
        }

        /// <summary>
        /// Returns title offsets in the order the reviews were appended; CleanReviewTitles pairs
        /// the k-th offset with the k-th destination row.
        /// </summary>
        static unsafe IEnumerable<long> CleanReviews(
            IMemoryMappedStorageFile srcReviews,
            IMemoryMappedStorageFile dstReviews,
            ReferencedObjectsCache referencedObjectsCache)
        {
            var srcBaseAddress = srcReviews.AcquireReadPointer(out long srcReadableLength);

            // Reserves an upper bound of every source row; the truncate after the loop trims the
            // file to its previous length plus the rows actually kept.
            var dstBaseAddress = 
                dstReviews.AcquireAppendPointer(
                    srcReadableLength - CommonFormatSizes.BaseHeaderStructSize,
                    out long dstCurrentLength);

            var dstReviewLength = 0L;

            var validTitleOffsets = new List<long>();

            try
            {
                var dstRby = (ReviewRow*)(dstBaseAddress + dstCurrentLength);

                for (long offset = CommonFormatSizes.BaseHeaderStructSize; 
                     offset < srcReadableLength; 
                     offset += CommonFormatSizes.ReviewStructSize)
                {
                    var review = *(ReviewRow*)(srcBaseAddress + offset);

                    // Rows with a negative Id are skipped before any cache lookup.
                    if (review.Id < 0)
                        continue;

                    // A review is dropped only when both lookups miss; either an object or a
                    // changeset match keeps it.
                    if (!referencedObjectsCache.IsIdReferenced(review.TargetId) &&
                        !referencedObjectsCache.IsChangesetIdReferenced(review.TargetId))
                        continue;

                    // Registering the kept review's id is what lets CleanReviewUsers, and comment
                    // filtering against the same cache, keep rows belonging to this review.
                    referencedObjectsCache.AddReferencedId(review.Id);

                    validTitleOffsets.Add(review.TitleOffset);

                    *dstRby = review;
                    dstRby += 1;

                    dstReviewLength += CommonFormatSizes.ReviewStructSize;
                }
            }
            catch
            {
                mLog.DebugFormat(
                    "Could not clean {0}. The file might be corrupt, or the machine could have run out of space.",
                    srcReviews.FilePath);

                // On failure the append pointer is released with zero length rather than the
                // partial count.
                dstReviewLength = 0L;

                throw;
            }
            finally
            {
                srcReviews.ReleaseReadPointer();

                dstReviews.ReleaseAppendPointer(dstReviewLength);
            }

            dstReviews.Truncate(dstReviewLength + dstCurrentLength);

            return validTitleOffsets;
        }

        /// <summary>
        /// Keeps a ReviewUserRow only when its ReviewId is non-negative and was registered by
        /// CleanReviews, using the same reserve-then-truncate pattern.
        /// </summary>
        static unsafe void CleanReviewUsers(
            IMemoryMappedStorageFile srcReviewUsers,
            IMemoryMappedStorageFile dstReviewUsers,
            ReferencedObjectsCache referencedObjectsCache)
        {
            var srcBaseAddress = srcReviewUsers.AcquireReadPointer(out long srcReadableLength);

            var dstBaseAddress =
                dstReviewUsers.AcquireAppendPointer(
                    srcReadableLength - CommonFormatSizes.BaseHeaderStructSize,
                    out long dstCurrentLength);

            var dstReviewUsersLength = 0L;

            try
            {
                var dstRby = (ReviewUserRow*)(dstBaseAddress + dstCurrentLength);

                for (long offset = CommonFormatSizes.BaseHeaderStructSize;
                     offset < srcReadableLength;
                     offset += CommonFormatSizes.ReviewUserStructSize)
                {
                    var reviewUser = *(ReviewUserRow*)(srcBaseAddress + offset);

                    if (reviewUser.ReviewId < 0)
                        continue;

                    if (!referencedObjectsCache.IsIdReferenced(reviewUser.ReviewId))
                        continue;

                    *dstRby = reviewUser;
                    dstRby += 1;

                    dstReviewUsersLength += CommonFormatSizes.ReviewUserStructSize;
                }
            }
            catch
            {
                mLog.DebugFormat(
                    "Could not clean {0}. The file might be corrupt, or the machine could have run out of space.",
                    srcReviewUsers.FilePath);

                dstReviewUsersLength = 0L;

                throw;
            }
            finally
            {
                srcReviewUsers.ReleaseReadPointer();

                dstReviewUsers.ReleaseAppendPointer(dstReviewUsersLength);
            }

            dstReviewUsers.Truncate(dstReviewUsersLength + dstCurrentLength);
        }

        static unsafe void CleanReviewTitles(
            IEnumerable<long> validTitleOffsets,
            IMemoryMappedStorageFile dstReviews,
            LockedStorageFile srcTitles,
            LockedStorageFile dstTitles)
        {
            // Reads the title strings at the collected offsets from the source titles file;
            // NameWriter then returns their positions in the destination, in the same order.
            List<string> relevantTitles = NameReader.ReadNamesList(validTitleOffsets, srcTitles);

            List<long> newReviewTitleOffsets = NameWriter.Write(relevantTitles, dstTitles);

            long reviewReadableLength;

            int i = 0;

            var baseAddress = dstReviews.AcquireEditPointer(out reviewReadableLength);

            try
            {
                // Precondition: the rows after the header are exactly the rows whose title offsets
                // were collected, one per list entry. An extra row makes the list indexer throw
                // ArgumentOutOfRangeException, and the edit pointer is still released.
                for (long offset = CommonFormatSizes.BaseHeaderStructSize;
                    offset < reviewReadableLength;
                    offset += CommonFormatSizes.ReviewStructSize)
                {
                    // Locates the title offset by summing the lengths of the fields stored before
                    // it in ReviewRow, so adding or reordering any field ahead of the title
                    // requires changing this sum.
                    var offsetToTitle = (long*)(baseAddress + offset
                        + CommonFormatSizes.ReviewRowLocalServerIdLength
                        + CommonFormatSizes.ReviewRowGuidLength
                        + CommonFormatSizes.ReviewRowIdLength
                        + CommonFormatSizes.ReviewRowRevisionLength
                        + CommonFormatSizes.ReviewRowStatusLength
                        + CommonFormatSizes.ReviewRowAuthorLength
                        + CommonFormatSizes.ReviewRowDateLength
                        + CommonFormatSizes.ReviewRowTimeLength);

                    *offsetToTitle = newReviewTitleOffsets[i++];
                }
            }
            finally
            {
                dstReviews.ReleaseEditPointer();
            }
        }

        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("jetcleaner");
    }
}
