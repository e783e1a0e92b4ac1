/*
 * Marks rows as deleted by overwriting the four bytes at each given offset with -1. It writes
 * either through a memory-mapped edit pointer or through a seekable binary writer taken from a
 * LockedStorageFile. The single-offset Delete overloads wrap the offset in a one-element list and
 * go through DeleteMany.
 */
using System.Collections.Generic;

using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Deletes rows in place by writing -1 over their leading id; readers skip negative ids and
    /// the cleaner drops the rows later. An offset of -1 (row not found) is ignored.
    /// </summary>
    public static class ObjectRemover
    {
        public static unsafe void Delete(long offset, IMemoryMappedStorageFile file)
        {
            DeleteMany(new List<long> { offset }, file);
        }

        public static unsafe void DeleteMany(IList<long> offsets, IMemoryMappedStorageFile file)
        {
            // An empty list returns without acquiring the edit pointer.
            if (offsets.Count == 0)
                return;

            byte* pStart = file.AcquireEditPointer();
            try
            {
                foreach (long offset in offsets)
                {
                    // Any negative offset is skipped, not only -1.
                    if (offset < 0)
                        continue;

                    *(int*)(pStart + offset) = DELETED_ID;
                }
            }
            finally
            {
                // Released in finally so the pointer is given back even if a write throws.
                file.ReleaseEditPointer();
            }
        }

        public static void Delete(long offset, LockedStorageFile file)
        {
            DeleteMany(new List<long> { offset }, file);
        }

        public static void DeleteMany(IList<long> offsets, LockedStorageFile file)
        {
            if (offsets.Count == 0)
                return;

            PlasticBinaryWriter writer = file.AcquireBinaryWriterForEditFixedLengthFields();
            try
            {
                foreach (long offset in offsets)
                {
                    if (offset < 0)
                        continue;

                    // Offsets count from the start of the file, so offset 0 overwrites the file's
                    // first four bytes.
                    writer.Seek(offset, System.IO.SeekOrigin.Begin);
                    writer.WriteInt32(DELETED_ID);
                }
            }
            finally
            {
                file.ReleaseBinaryWriterForEditFixedLengthFields(writer);
            }
        }

        const int DELETED_ID = -1;
    }
}
