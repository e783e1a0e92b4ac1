/*
 * Filters a move realization file through the storage file's binary reader and writer rather than
 * raw pointers. Each record read from the source is written to the destination only if its id is
 * non-negative and both its source and destination revision ids are in the cache. Kept ids are
 * added to the cache. The append is committed after the whole file has been read, or rolled back
 * if anything throws.
 */
using Codice.CM.Common.Serialization;


namespace DatalayerFs.Serializers.Cleaning
{
    public static class MoveRealizationCleaner
    {
        public static void CleanMoveRealizationFile(
            LockedStorageFile srcMoveRealizations,
            LockedStorageFile dstMoveRealizations,
            ReferencedObjectsCache referencedObjectsCache)
        {
            // One row instance is reused for every record, and Read fills it in by ref.
            var moveRealizationRow = new MoveRealizationRow();

            long srcFileSize;
            PlasticBinaryReader srcReader = srcMoveRealizations.AcquireBinaryReader(out srcFileSize);
            PlasticBinaryWriter dstWriter = dstMoveRealizations.AcquireBinaryWriterForAppend();

            try
            {
                // Loops on the reader position, so records are consumed one after another up to
                // the size reported when the reader was acquired.
                while (srcReader.Position < srcFileSize)
                {
                    MoveRealizationReader.Read(ref moveRealizationRow, srcReader);

                    if (moveRealizationRow.Id >= 0
                        && referencedObjectsCache.IsIdReferenced(moveRealizationRow.SrcRevId)
                        && referencedObjectsCache.IsIdReferenced(moveRealizationRow.DstRevId))
                    {
                        referencedObjectsCache.AddReferencedId(moveRealizationRow.Id);

                        MoveRealizationWriter.Write(moveRealizationRow, dstWriter);
                    }
                }

                // The commit happens once, only after every record has been read and filtered.
                dstMoveRealizations.CommitForAppend(dstWriter);
            }
            catch
            {
                // Rolled back before logging and rethrowing. The exception then propagates, so
                // FsCleaner never reaches its MoveOrReplace for this file.
                dstMoveRealizations.RollbackForAppend(dstWriter);

                mLog.DebugFormat(
                    "Could not clean {0}. The file might be corrupt, or the machine could have run out of space.",
                    srcMoveRealizations.FilePath);

                throw;
            }
            finally
            {
                srcMoveRealizations.ReleaseReader(srcReader);
            }
        }

        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("jetcleaner");
    }
}
