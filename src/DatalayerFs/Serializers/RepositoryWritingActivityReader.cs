/*
 * Returns every complete fixed-size activity row after the file header, copied directly from
 * mapped memory with no filtering.
 */
using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    public static class RepositoryWritingActivityReader
    {
        public static unsafe List<RepositoryWritingActivityRow> ReadAll(IMemoryMappedStorageFile file)
        {
            List<RepositoryWritingActivityRow> result = new List<RepositoryWritingActivityRow>();

            long fileSize;
            byte* ptrFile = file.AcquireReadPointer(out fileSize);
            try
            {
                // The loop stops before a row that would run past fileSize, so trailing bytes
                // shorter than a row are ignored.
                for (long index = FileHeader.StructSize;
                    index + RepositoryWritingActivityRow.StructSize <= fileSize;
                    index += RepositoryWritingActivityRow.StructSize)
                    result.Add(*(RepositoryWritingActivityRow*)(ptrFile + index));
            }
            finally
            {
                file.ReleaseReadPointer();
            }

            return result;
        }
    }
}
