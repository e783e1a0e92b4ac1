using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads and writes the fixed-size rows of a memory-mapped file: the 10-byte header, then the
    /// rows one after another. A row whose first int (its id) is negative is deleted and skipped.
    /// The readers and writers of each row type hand on to this.
    /// </summary>
    internal static unsafe class FixedRowFile<T> where T : unmanaged
    {
        internal static List<T> Read(IFindCondition<T> condition, IMemoryMappedStorageFile file)
        {
            List<T> result = new List<T>();

            long fileSize;
            byte* ptrFile = file.AcquireReadPointer(out fileSize);
            try
            {
                for (long index = FileHeader.StructSize; index + sizeof(T) <= fileSize; index += sizeof(T))
                {
                    T* scanned = (T*)(ptrFile + index);
                    if (IsDeleted(ptrFile + index))
                        continue;

                    if (condition != null && !condition.Matches(ref *scanned))
                        continue;

                    result.Add(*scanned);
                }
            }
            finally
            {
                file.ReleaseReadPointer();
            }

            return result;
        }

        internal static T ReadFirst(IFindCondition<T> condition, IMemoryMappedStorageFile file, T empty)
        {
            long offset = FindOffset(condition, file);
            if (offset == -1)
                return empty;

            return ReadAt(offset, file);
        }

        internal static T ReadAt(long offset, IMemoryMappedStorageFile file)
        {
            long fileSize;
            byte* ptrFile = file.AcquireReadPointer(out fileSize);
            try
            {
                return *(T*)(ptrFile + offset);
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }

        /// <summary>
        /// Returns the byte offset of the first live row that matches, or -1.
        /// </summary>
        internal static long FindOffset(IFindCondition<T> condition, IMemoryMappedStorageFile file)
        {
            long fileSize;
            byte* ptrFile = file.AcquireReadPointer(out fileSize);
            try
            {
                for (long index = FileHeader.StructSize; index + sizeof(T) <= fileSize; index += sizeof(T))
                {
                    if (IsDeleted(ptrFile + index))
                        continue;

                    if (condition != null && !condition.Matches(ref *(T*)(ptrFile + index)))
                        continue;

                    return index;
                }

                return -1;
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }

        internal static List<long> FindOffsets(IFindCondition<T> condition, IMemoryMappedStorageFile file)
        {
            List<long> result = new List<long>();

            long fileSize;
            byte* ptrFile = file.AcquireReadPointer(out fileSize);
            try
            {
                for (long index = FileHeader.StructSize; index + sizeof(T) <= fileSize; index += sizeof(T))
                {
                    if (IsDeleted(ptrFile + index))
                        continue;

                    if (condition != null && !condition.Matches(ref *(T*)(ptrFile + index)))
                        continue;

                    result.Add(index);
                }
            }
            finally
            {
                file.ReleaseReadPointer();
            }

            return result;
        }

        /// <summary>
        /// Walks every live row and keeps the one the function selects over the current result.
        /// </summary>
        internal static T Select(ISelectFunction<T> select, IMemoryMappedStorageFile file, T empty)
        {
            T result = empty;

            long fileSize;
            byte* ptrFile = file.AcquireReadPointer(out fileSize);
            try
            {
                for (long index = FileHeader.StructSize; index + sizeof(T) <= fileSize; index += sizeof(T))
                {
                    if (IsDeleted(ptrFile + index))
                        continue;

                    T* scanned = (T*)(ptrFile + index);
                    if (select.IsSelected(ref *scanned, ref result))
                        result = *scanned;
                }
            }
            finally
            {
                file.ReleaseReadPointer();
            }

            return result;
        }

        internal static int Count(IMemoryMappedStorageFile file)
        {
            return FindOffsets(null, file).Count;
        }

        internal static void Write(ref T row, IMemoryMappedStorageFile file)
        {
            long dataSize = sizeof(T);
            long position;
            byte* ptrFile = file.AcquireAppendPointer(dataSize, out position);
            try
            {
                *(T*)(ptrFile + position) = row;
            }
            catch
            {
                dataSize = 0;
                throw;
            }
            finally
            {
                file.ReleaseAppendPointer(dataSize);
            }
        }

        /// <summary>
        /// Appends all the rows with one append and returns the offset of the first one.
        /// </summary>
        internal static long Write(IList<T> rows, IMemoryMappedStorageFile file)
        {
            long dataSize = (long)sizeof(T) * rows.Count;
            long position;
            byte* ptrFile = file.AcquireAppendPointer(dataSize, out position);
            try
            {
                T* dst = (T*)(ptrFile + position);
                for (int i = 0; i < rows.Count; i++)
                    dst[i] = rows[i];

                return position;
            }
            catch
            {
                dataSize = 0;
                throw;
            }
            finally
            {
                file.ReleaseAppendPointer(dataSize);
            }
        }

        /// <summary>
        /// Overwrites the whole row at the offset.
        /// </summary>
        internal static void Update(long offset, ref T row, IMemoryMappedStorageFile file)
        {
            byte* ptrFile = file.AcquireEditPointer();
            try
            {
                *(T*)(ptrFile + offset) = row;
            }
            finally
            {
                file.ReleaseEditPointer();
            }
        }

        /// <summary>
        /// Overwrites one field of the row at rowOffset; the field starts fieldOffset bytes into it.
        /// </summary>
        internal static void UpdateField<TField>(
            long rowOffset, int fieldOffset, TField value, IMemoryMappedStorageFile file)
            where TField : unmanaged
        {
            byte* ptrFile = file.AcquireEditPointer();
            try
            {
                *(TField*)(ptrFile + rowOffset + fieldOffset) = value;
            }
            finally
            {
                file.ReleaseEditPointer();
            }
        }

        /// <summary>
        /// Overwrites one field of every live row that matches; returns how many rows changed.
        /// </summary>
        internal static int UpdateField<TField>(
            IFindCondition<T> condition, int fieldOffset, TField value, IMemoryMappedStorageFile file)
            where TField : unmanaged
        {
            List<long> offsets = FindOffsets(condition, file);
            if (offsets.Count == 0)
                return 0;

            byte* ptrFile = file.AcquireEditPointer();
            try
            {
                foreach (long offset in offsets)
                    *(TField*)(ptrFile + offset + fieldOffset) = value;
            }
            finally
            {
                file.ReleaseEditPointer();
            }

            return offsets.Count;
        }

        static bool IsDeleted(byte* pRow)
        {
            return *(int*)pRow < 0;
        }
    }
}
