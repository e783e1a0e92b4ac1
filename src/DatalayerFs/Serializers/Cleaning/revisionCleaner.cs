
/*
 * Filters revision rows by referenced changeset, then builds a fresh id-to-offset index over the
 * destination revisions file. CleanRevisionsFile must finish, including its truncate, before
 * RebuildRevisionsIndex runs, because the index is sized and filled from the destination's
 * readable length. Each kept revision registers its own id and item id in the cache, so later
 * filters that test those ids see only surviving revisions.
 */
namespace DatalayerFs.Serializers.Cleaning
{
    public static class RevisionCleaner
    {
        public static void CleanRevisionFiles(
            IMemoryMappedStorageFile srcRevisions,
            IMemoryMappedStorageFile dstRevisions,
            IMemoryMappedStorageFile dstIndex,
            ReferencedObjectsCache referencedObjectsCache)
        {
            CleanRevisionsFile(srcRevisions, dstRevisions, referencedObjectsCache);

            RebuildRevisionsIndex(dstRevisions, dstIndex);
        }

        static unsafe void CleanRevisionsFile(
            IMemoryMappedStorageFile srcRevisions,
            IMemoryMappedStorageFile dstRevisions,
            ReferencedObjectsCache referencedObjectsCache)
        {
            var srcBaseAddress =
                srcRevisions.AcquireReadPointer(out long srcReadableLength);

            // Reserves an upper bound of every source row; the truncate after the loop trims to
            // the rows kept.
            var dstBaseAddress =
                dstRevisions.AcquireAppendPointer(
                    srcReadableLength - CommonFormatSizes.BaseHeaderStructSize, 
                    out long dstCurrentLength);

            var dstRevisionsLength = 0L;

            try
            {
                var dstRby = (RevisionRow*)(dstBaseAddress + dstCurrentLength);

                for (long offset = CommonFormatSizes.BaseHeaderStructSize;
                     offset < srcReadableLength;
                     offset += RevisionRow.StructSize)
                {
                    var revision = *(RevisionRow*)(srcBaseAddress + offset);

                    if (revision.Id < 0)
                        continue;

                    // Only the changeset decides whether a revision survives; the revision's own
                    // id need not already be in the cache.
                    if (!referencedObjectsCache.IsChangesetIdReferenced(revision.ChangesetId))
                        continue;

                    referencedObjectsCache.AddReferencedId(revision.Id);
                    referencedObjectsCache.AddReferencedItemId(revision.ItemId);

                    *dstRby = revision;
                    dstRby += 1;

                    dstRevisionsLength += RevisionRow.StructSize;
                }
            }
            catch
            {
                mLog.DebugFormat(
                    "Could not clean {0}. The file might be corrupt, or the machine could have run out of space.",
                    srcRevisions.FilePath);

                // On failure the append pointer is released with zero length rather than the
                // partial count.
                dstRevisionsLength = 0L;

                throw;
            }
            finally
            {
                srcRevisions.ReleaseReadPointer();

                dstRevisions.ReleaseAppendPointer(dstRevisionsLength); 
            }

            dstRevisions.Truncate(dstCurrentLength + dstRevisionsLength);
        }

        /// <summary>
        /// Writes one IdOffsetIndexRow per row of the destination revisions file, with Offset set
        /// to that row's position. Example: the first row gets BaseHeaderStructSize, and the next
        /// gets that plus RevisionRow.StructSize.
        /// </summary>
        static unsafe void RebuildRevisionsIndex(
            IMemoryMappedStorageFile dstRevisions,
            IMemoryMappedStorageFile dstIndex)
        {
            var baseAddress = 
                dstRevisions.AcquireReadPointer(out long revisionsReadableLength);

            var dstBaseAddress =
                dstIndex.AcquireAppendPointer(
                    GetRevisionsRowFromReadableLength(revisionsReadableLength) * CommonFormatSizes.IdOffsetIndexStructSize, 
                    out long dstCurrentLength);

            var dstIndexLength = 0L;

            try
            {
                // One row value is reused across iterations. Assigning it through the pointer
                // copies the struct, so changing its fields afterwards leaves the rows already
                // written untouched.
                var indexRow = IdOffsetIndexRow.Empty;

                var dstRby = (IdOffsetIndexRow*)(dstBaseAddress + dstCurrentLength);

                for (long offset = CommonFormatSizes.BaseHeaderStructSize;
                     offset < revisionsReadableLength;
                     offset += RevisionRow.StructSize)
                {
                    var revision = *(RevisionRow*)(baseAddress + offset);

                    indexRow.Id = revision.Id;
                    indexRow.Offset = offset;

                    *dstRby = indexRow;
                    dstRby += 1;

                    dstIndexLength += CommonFormatSizes.IdOffsetIndexStructSize;
                }
            }
            catch
            {
                mLog.Debug("Could not rebuild 'revisions.idx'. The data file might be corrupt, or the machine could have run out of space.");

                dstIndexLength = 0L;

                throw;
            }
            finally
            {
                dstRevisions.ReleaseReadPointer();

                dstIndex.ReleaseAppendPointer(dstIndexLength);
            }

            dstIndex.Truncate(dstCurrentLength + dstIndexLength);
        }

        /// <summary>
        /// Counts whole rows after the header by integer division, so a trailing partial row is
        /// ignored. Example: the header plus 5.5 rows' worth of bytes gives 5. The cast to int
        /// bounds the count.
        /// </summary>
        static int GetRevisionsRowFromReadableLength(long readableLength)
        {
            readableLength -= CommonFormatSizes.BaseHeaderStructSize;

            var nRows = (int)(readableLength / RevisionRow.StructSize);

            return nRows;
        }

        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("jetcleaner");
    }
}
