/*
 * Rewrites the link realization and revision merge files, copying only fixed-size rows whose
 * references are in the shared cache. CleanLinkRealizationFile keeps 44-byte rows that have a
 * non-negative id and a referenced destination id, and records each kept id.
 * CleanRevisionMergesFile keeps an 18-byte row only when its source and destination revision ids,
 * destination changeset id and link realization id are all referenced. It therefore must run after
 * CleanLinkRealizationFile. Both methods reserve space for every source row, then truncate the
 * destination to the rows actually kept.
 */
namespace DatalayerFs.Serializers.Cleaning
{
    public static class LinkRealizationCleaner
    {
        public static unsafe void CleanLinkRealizationFile(
            IMemoryMappedStorageFile srcRealizations,
            IMemoryMappedStorageFile dstRealizations,
            ReferencedObjectsCache referencedObjectsCache)
        {
            long srcFileSize;
            byte* pSrcFile = srcRealizations.AcquireReadPointer(out srcFileSize);

            long dstOffset;
            // The upper bound is every row after the 10-byte header. For example, a 142-byte
            // source holds 3 rows of 44 bytes, so 132 bytes are reserved.
            byte* pDstFile = dstRealizations.AcquireAppendPointer(srcFileSize - 10, out dstOffset);

            long dstSize = 0;

            try
            {
                LinkRealizationRow* pDst = (LinkRealizationRow*)(pDstFile + dstOffset);

                for (long i = 10; i < srcFileSize; i += 44)
                {
                    LinkRealizationRow realization = *(LinkRealizationRow*)(pSrcFile + i);

                    if (realization.Id >= 0
                        && referencedObjectsCache.IsIdReferenced(realization.DstId))
                    {
                        // Recorded so that CleanRevisionMergesFile can accept merges that point at
                        // this realization.
                        referencedObjectsCache.AddReferencedId(realization.Id);
                        *pDst = realization;

                        pDst++;
                        dstSize += 44;
                    }
                }
            }
            catch
            {
                mLog.DebugFormat(
                    "Could not clean {0}. The file might be corrupt, or the machine could have run out of space.",
                    srcRealizations.FilePath);

                // No appended length is reported for a failed run, and the exception still
                // propagates.
                dstSize = 0;

                throw;
            }
            finally
            {
                srcRealizations.ReleaseReadPointer();
                dstRealizations.ReleaseAppendPointer(dstSize);
            }

            // Trims the unused part of the reservation. For example, if 1 of 3 rows is kept, the
            // file ends at dstOffset + 44.
            dstRealizations.Truncate(dstOffset + dstSize);
        }

        public static unsafe void CleanRevisionMergesFile(
            IMemoryMappedStorageFile srcMerges,
            IMemoryMappedStorageFile dstMerges,
            ReferencedObjectsCache referencedObjectsCache)
        {
            long srcFileSize;
            byte* pSrcFile = srcMerges.AcquireReadPointer(out srcFileSize);

            long dstOffset;
            byte* pDstFile = dstMerges.AcquireAppendPointer(srcFileSize - 10, out dstOffset);

            long dstSize = 0;

            try
            {
                RevisionMergeRow* pDst = (RevisionMergeRow*)(pDstFile + dstOffset);

                // Rows are 18 bytes long. For example, an 82-byte source holds (82 - 10) / 18 = 4
                // merges.
                for (long i = 10; i < srcFileSize; i += 18)
                {
                    RevisionMergeRow merge = *(RevisionMergeRow*)(pSrcFile + i);

                    // Unlike the realization rows, merge rows get no id check and add nothing to
                    // the cache; they are only filtered.
                    if (referencedObjectsCache.IsIdReferenced(merge.SourceRevisionId)
                        && referencedObjectsCache.IsIdReferenced(merge.DestinationRevisionId)
                        && referencedObjectsCache.IsChangesetIdReferenced(merge.DestinationChangesetId)
                        && referencedObjectsCache.IsIdReferenced(merge.LinkRealizationId))
                    {
                        *pDst = merge;

                        pDst++;
                        dstSize += 18;
                    }
                }
            }
            catch
            {
                mLog.DebugFormat(
                    "Could not clean {0}. The file might be corrupt, or the machine could have run out of space.",
                    srcMerges.FilePath);

                dstSize = 0;

                throw;
            }
            finally
            {
                srcMerges.ReleaseReadPointer();
                dstMerges.ReleaseAppendPointer(dstSize);
            }

            dstMerges.Truncate(dstOffset + dstSize);
        }

        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("jetcleaner");
    }
}
