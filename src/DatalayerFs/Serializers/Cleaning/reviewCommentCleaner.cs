/*
 * Copies review comments whose review and revision are both referenced. It then copies the
 * location specs those comments point to and patches each copied comment with its spec's new
 * offset. The filter keeps nothing unless those review and revision ids were added to the cache
 * beforehand, as ReviewCleaner and RevisionCleaner do for the rows they keep. Each kept comment's
 * own id is added to the cache in turn.
 */
using System.Collections.Generic;

using DatalayerFs.Serializers.Names;

namespace DatalayerFs.Serializers.Cleaning
{
    public static class ReviewCommentCleaner
    {
        public static void CleanReviewCommentsFiles(
            IMemoryMappedStorageFile srcComments,
            LockedStorageFile srcSpecs,
            IMemoryMappedStorageFile dstComments,
            LockedStorageFile dstSpecs,
            ReferencedObjectsCache referencesObjectsCache)
        {
            // Spec offsets come back in the order comments were appended, the order
            // CleanReviewCommentSpecs pairs with the destination rows.
            var validSpecOffsets = CleanReviewComments
                (srcComments, dstComments, referencesObjectsCache);

            CleanReviewCommentSpecs(validSpecOffsets, dstComments, srcSpecs, dstSpecs);
        }

        static unsafe IEnumerable<long> CleanReviewComments(
            IMemoryMappedStorageFile srcComments,
            IMemoryMappedStorageFile dstComments,
            ReferencedObjectsCache referencedObjectsCache)
        {
            var srcBaseAddress = srcComments.AcquireReadPointer(out long srcLength);

            // Reserves room for every source row as an upper bound; the truncate after the loop
            // removes the unused tail.
            var dstBaseAddress = dstComments.AcquireAppendPointer(
                srcLength - CommonFormatSizes.BaseHeaderStructSize, out long dstCurrentLength);

            var dstCommentLength = 0L;

            var validSpecOffsets = new List<long>();

            try
            {
                var dstRby = (ReviewCommentRow*)(dstBaseAddress + dstCurrentLength);

                for (long offset = CommonFormatSizes.BaseHeaderStructSize; 
                     offset < srcLength;
                     offset += CommonFormatSizes.ReviewCommentStructSize)
                {
                    var comment = *(ReviewCommentRow*)(srcBaseAddress + offset);

                    if (comment.Id < 0)
                        continue;

                    // Both checks must pass, so a comment on a kept review but a dropped revision
                    // is removed.
                    if (!referencedObjectsCache.IsIdReferenced(comment.ReviewId))
                        continue;

                    if (!referencedObjectsCache.IsIdReferenced(comment.RevisionId))
                        continue;

                    referencedObjectsCache.AddReferencedId(comment.Id);

                    // This offset points into the source specs file; it is replaced in
                    // CleanReviewCommentSpecs once the specs are rewritten.
                    validSpecOffsets.Add(comment.LocationSpecOffset);

                    *dstRby = comment;
                    dstRby += 1;

                    dstCommentLength += CommonFormatSizes.ReviewCommentStructSize;
                }
            }
            catch
            {
                mLog.DebugFormat(
                    "Could not clean {0}. The file might be corrupt, or the machine could have run out of space.",
                    srcComments.FilePath);

                dstCommentLength = 0L;

                throw;
            }
            finally
            {
                srcComments.ReleaseReadPointer();

                dstComments.ReleaseAppendPointer(dstCommentLength);
            }

            dstComments.Truncate(dstCommentLength + dstCurrentLength);

            return validSpecOffsets;
        }

        /// <summary>
        /// Row k of the destination comments file receives new spec offset k. That field sits after
        /// the local server id, guid, id, review id and revision id fields, so their lengths must
        /// stay in step with ReviewCommentRow.
        /// </summary>
        static unsafe void CleanReviewCommentSpecs(
            IEnumerable<long> validSpecOffsets,
            IMemoryMappedStorageFile dstComments,
            LockedStorageFile srcSpecs,
            LockedStorageFile dstSpecs)
        {
            List<string> relevantSpecs = NameReader.ReadNamesList(validSpecOffsets, srcSpecs);

            List<long> newSpecsOffsets = NameWriter.Write(relevantSpecs, dstSpecs);

            long readableLength;

            int i = 0;

            byte* baseAddress = dstComments.AcquireEditPointer(out readableLength);

            try
            {
                for (long offset = CommonFormatSizes.BaseHeaderStructSize; 
                     offset < readableLength;
                     offset += CommonFormatSizes.ReviewCommentStructSize)
                {
                    long* offsetToSpec = (long*)(baseAddress + offset
                        + CommonFormatSizes.ReviewCommentRowLocalServerIdLength
                        + CommonFormatSizes.ReviewCommentRowGuidLength
                        + CommonFormatSizes.ReviewCommentRowIdLength
                        + CommonFormatSizes.ReviewCommentRowReviewIdLength
                        + CommonFormatSizes.ReviewCommentRowRevisionIdLength);

                    *offsetToSpec = newSpecsOffsets[i++];
                }
            }
            finally
            {
                dstComments.ReleaseEditPointer();
            }
        }

        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("jetcleaner");
    }
}
