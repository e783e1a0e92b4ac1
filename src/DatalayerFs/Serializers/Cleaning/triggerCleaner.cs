/*
 * Copies every trigger row with a non-negative Id from the source triggers file to the
 * destination, with no cache lookup. Rows are read one at a time through a BinaryReader until its
 * position reaches the length given at acquisition. The append writer is committed after the last
 * row and rolled back if anything throws, while the reader is released in every case.
 */
using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers.Cleaning
{
    public static class TriggerCleaner
    {
        public static void CleanTriggersFile(
            LockedStorageFile srcTriggers,
            LockedStorageFile dstTriggers)
        {
            var readableTriggers = srcTriggers.AcquireBinaryReader(out long readableSize);

            var dstTriggersWriter = dstTriggers.AcquireBinaryWriterForAppend();

            try
            {
                // One row instance is reused; ReadSingle refills it by reference for each record.
                var row = new TriggerRow();

                while (readableTriggers.Position < readableSize)
                {
                    TriggerReader.ReadSingle(ref row, readableTriggers);

                    if (row.Id < 0)
                        continue;

                    TriggerWriter.WriteSingle(row, dstTriggersWriter);
                }

                dstTriggers.CommitForAppend(dstTriggersWriter);
            }
            catch
            {
                dstTriggers.RollbackForAppend(dstTriggersWriter);

                throw;
            }
            finally
            {
                srcTriggers.ReleaseReader(readableTriggers);
            }
        }
    }
}
