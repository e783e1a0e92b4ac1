/*
 * Cleans an attribute-realizations table and the value strings its rows point to. A row survives
 * only if its own id is non-negative and both its AttributeId and SourceObject are already in the
 * referenced-objects cache, so those ids must be recorded before this runs; surviving ids are then
 * added to the cache too. The first pass copies surviving rows and collects their distinct old
 * value offsets as dictionary keys. The second pass copies those values to a new file, fills in
 * each key's new offset and rewrites every copied row's value field through that mapping.
 */
using System.Collections.Generic;
using System.Linq;

using Codice.LogWrapper;

using DatalayerFs.Serializers.Names;

namespace DatalayerFs.Serializers.Cleaning
{
    public static class AttributeRealizationCleaner
    {
        public static void CleanAttributeRealizationsFiles(
            IMemoryMappedStorageFile srcRealizations,
            LockedStorageFile srcValues,
            IMemoryMappedStorageFile dstRealizations,
            LockedStorageFile dstValues,
            ReferencedObjectsCache referencedObjectsCache)
        {
            Dictionary<long, long> offsetsMapping = CleanAttributeRealizations(
                srcRealizations, dstRealizations, referencedObjectsCache);

            CleanAttributeRealizationValues(offsetsMapping, dstRealizations,
                srcValues, dstValues);
        }

        private static unsafe Dictionary<long, long> CleanAttributeRealizations(
            IMemoryMappedStorageFile srcRealizations,
            IMemoryMappedStorageFile dstRealizations,
            ReferencedObjectsCache referencedObjectsCache)
        {
            long srcLength;
            byte* srcRealizationsPtr = srcRealizations.AcquireReadPointer(out srcLength);

            long dstAppendOffset;
            byte* dstRealizationsPtr = dstRealizations.AcquireAppendPointer(
                srcLength - 10, out dstAppendOffset);

            long appendedDataLength = 0L;
            Dictionary<long, long> offsetsMapping = new Dictionary<long, long>();

            try
            {
                AttributeRealizationRow* dstPtr =
                    (AttributeRealizationRow*)(dstRealizationsPtr + dstAppendOffset);

                for (long srcPos = 10;
                    srcPos < srcLength;
                    srcPos += 52)
                {
                    AttributeRealizationRow srcRow = *((AttributeRealizationRow*)
                        (srcRealizationsPtr + srcPos));

                    if (srcRow.Id < 0)
                        continue;

                    // A realization whose attribute was not kept, or whose attribute id was never
                    // recorded, is dropped here, and the same holds below for its source object.
                    if (!referencedObjectsCache.IsIdReferenced(srcRow.AttributeId))
                        continue;

                    if (!referencedObjectsCache.IsIdReferenced(srcRow.SourceObject))
                        continue;

                    referencedObjectsCache.AddReferencedId(srcRow.Id);

                    // This is a trick so we can then map each id (for this realization)
                    // to the old offset of the value, and later use it to rewrite
                    // the value.
                    // We don't have the new id to update it yet, so
                    // the trick is to use that offsets mapping dictionary put the old
                    // offset in the key.
                    //
                    // Later we'll query the keys to get all the valid offsets
                    // and the old/new name offsets table.
                    //
                    offsetsMapping[srcRow.ValueOffset] = -1;

                    *dstPtr = srcRow;

                    dstPtr++;

                    appendedDataLength += 52;
                }
            }
            catch
            {
                mLog.DebugFormat(
                    "Could not clean {0}. The file might be corrupt, " +
                    "or the machine could have run out of space.",
                    srcRealizations.FilePath);

                appendedDataLength = 0;
                throw;
            }
            finally
            {
                srcRealizations.ReleaseReadPointer();
                dstRealizations.ReleaseAppendPointer(appendedDataLength);
            }

            dstRealizations.Truncate(dstAppendOffset + appendedDataLength);

            return offsetsMapping;
        }

        private static unsafe void CleanAttributeRealizationValues(
            Dictionary<long, long> offsetsMapping,
            IMemoryMappedStorageFile dstRealizations,
            LockedStorageFile srcValues,
            LockedStorageFile dstValues)
        {
            // Snapshotting the keys into an array fixes one order for reading, writing and mapping
            // back. A value offset shared by several rows appears once, so its value is written
            // once and all those rows end up pointing to the same new copy.
            long[] oldOffsets = offsetsMapping.Keys.ToArray();

            List<string> values = NameReader.ReadNamesList(
                oldOffsets, srcValues);

            List<long> newOffsets = NameWriter.Write(values, dstValues);

            // Pairs old and new offsets by index: if the keys are 100 and 250 and the new offsets
            // come back as 40 and 56, rows that held 100 get 40 and those that held 250 get 56.
            for (int i = 0; i < oldOffsets.Length; i++)
            {
                offsetsMapping[oldOffsets[i]] = newOffsets[i];
            }

            long dstRealizationsLength;

            byte* dstRealizationsPtr = dstRealizations.AcquireEditPointer(
                out dstRealizationsLength);

            try
            {
                // Unlike the attribute and branch passes, this looks up each row's value offset by
                // key instead of by position. The dictionary indexer throws on an offset it lacks,
                // so every row from the 10-byte header on must be one copied by the first pass.
                for (long dstPos = 10;
                    dstPos < dstRealizationsLength;
                    dstPos += 52)
                {
                    // The value offset is the 8-byte field at byte 44 of each 52-byte row, that
                    // is, its last eight bytes.
                    long* pValueOffset = (long*)(dstRealizationsPtr + dstPos +
                        44);

                    *pValueOffset = offsetsMapping[*pValueOffset];
                }
            }
            finally
            {
                dstRealizations.ReleaseEditPointer();
            }
        }

        static ILog mLog = LogManager.GetLogger("jetcleaner");
    }
}
