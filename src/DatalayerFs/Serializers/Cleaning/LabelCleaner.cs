/*
 * Cleans a labels file and its names file as a pair. CleanLabels copies the 48-byte label rows
 * that have a non-negative id and a changeset id in the cache. It records each kept label id in
 * the cache and collects the kept rows' name offsets in row order. CleanLabelNames then copies
 * only those names into the destination names file. It also overwrites the name offset in each
 * kept row with the offset the name got in the new file, so CleanLabels must run first.
 */
using System.Collections.Generic;

namespace DatalayerFs.Serializers.Cleaning
{
    public static class LabelCleaner
    {
        public static void CleanLabelsFiles(
            IMemoryMappedStorageFile srcLabels,
            LockedStorageFile srcNames,
            IMemoryMappedStorageFile dstLabels,
            LockedStorageFile dstNames,
            ReferencedObjectsCache referencedObjectsCache)
        {
            IEnumerable<long> validNameOffsets = CleanLabels(srcLabels, dstLabels, referencedObjectsCache);

            CleanLabelNames(validNameOffsets, dstLabels, srcNames, dstNames);
        }

        static unsafe IEnumerable<long> CleanLabels(
            IMemoryMappedStorageFile srcLabels,
            IMemoryMappedStorageFile dstLabels,
            ReferencedObjectsCache referencedObjectsCache)
        {
            long srcFileSize;
            byte* pSrcFile = srcLabels.AcquireReadPointer(out srcFileSize);

            long dstOffset;
            // Reserves room for every source row after the 10-byte header, as an upper bound. For
            // example, a 250-byte source holds (250 - 10) / 48 = 5 rows, so 240 bytes are
            // reserved. If 3 rows are kept, dstSize ends at 144 and Truncate trims the file to
            // dstOffset + 144.
            byte* pDstFile = dstLabels.AcquireAppendPointer(srcFileSize - 10, out dstOffset);

            long dstSize = 0;

            List<long> referencedNames = new List<long>();

            try
            {
                LabelRow* pDst = (LabelRow*)(pDstFile + dstOffset);

                for (long i = 10; i < srcFileSize; i += 48)
                {
                    LabelRow labelRow = *(LabelRow*)(pSrcFile + i);

                    // Rows with a negative id are dropped whatever their changeset is.
                    if (labelRow.Id >= 0
                        && referencedObjectsCache.IsChangesetIdReferenced(labelRow.ChangesetId))
                    {
                        referencedObjectsCache.AddReferencedId(labelRow.Id);
                        // Offsets are collected in the same order the rows are written, and
                        // CleanLabelNames relies on that order to pair each name with its row.
                        referencedNames.Add(labelRow.NameOffset);

                        *pDst = labelRow;

                        pDst++;
                        dstSize += 48;
                    }
                }
            }
            catch
            {
                mLog.DebugFormat(
                    "Could not clean {0}. The file might be corrupt, or the machine could have run out of space.",
                    srcLabels.FilePath);

                // Zero is passed to ReleaseAppendPointer below, so no appended length is reported
                // for a failed run.
                dstSize = 0;

                throw;
            }
            finally
            {
                srcLabels.ReleaseReadPointer();
                dstLabels.ReleaseAppendPointer(dstSize);
            }

            dstLabels.Truncate(dstOffset + dstSize);

            return referencedNames;
        }

        static unsafe void CleanLabelNames(
            IEnumerable<long> validNameOffsets,
            IMemoryMappedStorageFile dstLabels,
            LockedStorageFile srcNames,
            LockedStorageFile dstNames)
        {
            List<string> names = Names.NameReader.ReadNamesList(validNameOffsets, srcNames);
            // newNameOffsets must hold one entry per kept row, in row order, because the loop
            // below indexes it by row count.
            List<long> newNameOffsets = Names.NameWriter.Write(names, dstNames);

            int newNamesIdx = 0;

            long dstFileSize;
            byte* pDstFile = dstLabels.AcquireEditPointer(out dstFileSize);

            try
            {
                // Walks the destination in the same layout CleanLabels wrote: rows of 48 bytes
                // starting at byte 10.
                for (long pos = 10; pos < dstFileSize; pos += 48)
                {
                    // The name offset is the 8-byte field at byte 36 of each row. For example, the
                    // second row starts at 10 + 48 = 58, so its offset field is at byte 94 and
                    // receives newNameOffsets[1].
                    long* pOldLabelNameOffset = (long*)(pDstFile + pos + 36);

                    *pOldLabelNameOffset = newNameOffsets[newNamesIdx++];
                }
            }
            finally
            {
                dstLabels.ReleaseEditPointer();
            }
        }

        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("jetcleaner");
    }
}
