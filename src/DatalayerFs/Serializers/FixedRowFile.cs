using System;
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
            Scan(condition, file, (offset, row) => { result.Add(row); return true; });
            return result;
        }

        internal static T ReadFirst(IFindCondition<T> condition, IMemoryMappedStorageFile file, T empty)
        {
            T result = empty;
            Scan(condition, file, (offset, row) => { result = row; return false; });
            return result;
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
            long result = -1;
            Scan(condition, file, (offset, row) => { result = offset; return false; });
            return result;
        }

        internal static List<long> FindOffsets(IFindCondition<T> condition, IMemoryMappedStorageFile file)
        {
            List<long> result = new List<long>();
            Scan(condition, file, (offset, row) => { result.Add(offset); return true; });
            return result;
        }

        /// <summary>
        /// Walks every live row and keeps the one the function selects over the current result.
        /// </summary>
        internal static T Select(ISelectFunction<T> select, IMemoryMappedStorageFile file, T empty)
        {
            T result = empty;
            Scan(null, file, (offset, row) =>
            {
                if (select.IsSelected(ref row, ref result))
                    result = row;
                return true;
            });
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

        /// <summary>
        /// Hands each live row that matches to onMatch, with its offset, until it returns false.
        /// </summary>
        static void Scan(
            IFindCondition<T> condition, IMemoryMappedStorageFile file, Func<long, T, bool> onMatch)
        {
            long fileSize;
            byte* ptrFile = file.AcquireReadPointer(out fileSize);
            try
            {
                for (long index = FileHeader.StructSize; index + sizeof(T) <= fileSize; index += sizeof(T))
                {
                    // A negative id, the first int of every row, marks a deleted row.
                    if (*(int*)(ptrFile + index) < 0)
                        continue;

                    T row = *(T*)(ptrFile + index);
                    if (condition != null && !condition.Matches(ref row))
                        continue;

                    if (!onMatch(index, row))
                        return;
                }
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }
    }
}
