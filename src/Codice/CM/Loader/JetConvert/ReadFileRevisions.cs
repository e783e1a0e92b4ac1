/*
 * Scans a revisions file of fixed-size RevisionRow records after a 10-byte header and collects
 * revision ids, skipping rows whose Type is DIR_TYPE. Both methods read through a memory-mapped
 * pointer that is released in finally. ReadNonEmptyFileRevisionsIds also requires a non-negative
 * Id and a positive Size.
 */
using System.Collections.Generic;

using DatalayerFs.Serializers;
using DatalayerFs;

namespace Codice.CM.Loader.JetConvert
{
    internal static class ReadFileRevisions
    {
        internal static unsafe HashSet<int> ReadNonEmptyFileRevisionsIds(
            IMemoryMappedStorageFile file)
        {
            long length;
            byte* bytePtr = file.AcquireReadPointer(out length);
            try
            {
                HashSet<int> fileRevIds = new HashSet<int>();

                long position = HEADER_SIZE;
                while (position < length)
                {
                    RevisionRow rev = *(RevisionRow*)(bytePtr + position);

                    // A row with Id 7, Size 0 and a non-directory type is skipped; with Size 12 it
                    // is kept.
                    if (rev.Id >= 0 && rev.Size > 0 && rev.Type != DIR_TYPE)
                        fileRevIds.Add(rev.Id);

                    position += RevisionRow.StructSize;
                }

                return fileRevIds;
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }

        internal static unsafe HashSet<int> ReadFileRevisionIds(
            IMemoryMappedStorageFile file)
        {
            long length;
            byte* bytePtr = file.AcquireReadPointer(out length);
            try
            {
                HashSet<int> fileRevIds = new HashSet<int>();

                long position = HEADER_SIZE;

                while (position < length)
                {
                    RevisionRow rev = *(RevisionRow*)(bytePtr + position);
                    // Here negative ids and zero sizes are kept, and duplicate ids collapse in the
                    // set.
                    if (rev.Type != DIR_TYPE)
                        fileRevIds.Add(rev.Id);
                    position += RevisionRow.StructSize;
                }

                return fileRevIds;
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }

        const byte DIR_TYPE = 0;
        const int HEADER_SIZE = 10;
    }
}
