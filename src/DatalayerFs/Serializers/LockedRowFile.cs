using System;
using System.Collections.Generic;

using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers
{
    internal delegate void ReadRow<T>(ref T row, PlasticBinaryReader reader);
    internal delegate void WriteRow<T>(ref T row, PlasticBinaryWriter writer);

    /// <summary>
    /// Reads and writes the rows of a LockedStorageFile: after the 10-byte header each row is
    /// written field by field, starting with its int id; a negative id marks a deleted row. The
    /// readers and writers of each row type hand on to this with their own field order.
    /// </summary>
    internal static class LockedRowFile<T> where T : struct
    {
        internal static List<T> Read(
            IFindCondition<T> condition, LockedStorageFile file, ReadRow<T> readRow)
        {
            List<T> result = new List<T>();
            Scan(condition, file, readRow, (offset, row) => { result.Add(row); return true; });
            return result;
        }

        internal static T ReadFirst(
            IFindCondition<T> condition, LockedStorageFile file, ReadRow<T> readRow, T empty)
        {
            T result = empty;
            Scan(condition, file, readRow, (offset, row) => { result = row; return false; });
            return result;
        }

        /// <summary>
        /// Returns the offset of the first live row that matches, or -1.
        /// </summary>
        internal static long ReadOffset(
            IFindCondition<T> condition, LockedStorageFile file, ReadRow<T> readRow)
        {
            long result = -1;
            Scan(condition, file, readRow, (offset, row) => { result = offset; return false; });
            return result;
        }

        internal static List<long> ReadOffsets(
            IFindCondition<T> condition, LockedStorageFile file, ReadRow<T> readRow)
        {
            List<long> result = new List<long>();
            Scan(condition, file, readRow, (offset, row) => { result.Add(offset); return true; });
            return result;
        }

        internal static void Write(ref T row, LockedStorageFile file, WriteRow<T> writeRow)
        {
            PlasticBinaryWriter writer = file.AcquireBinaryWriterForAppend();
            try
            {
                writeRow(ref row, writer);
                file.CommitForAppend(writer);
            }
            catch
            {
                file.RollbackForAppend(writer);
                throw;
            }
        }

        internal static void Write(IList<T> rows, LockedStorageFile file, WriteRow<T> writeRow)
        {
            PlasticBinaryWriter writer = file.AcquireBinaryWriterForAppend();
            try
            {
                for (int i = 0; i < rows.Count; i++)
                {
                    T row = rows[i];
                    writeRow(ref row, writer);
                }

                file.CommitForAppend(writer);
            }
            catch
            {
                file.RollbackForAppend(writer);
                throw;
            }
        }

        /// <summary>
        /// Rewrites the file: every live row goes through edit, which changes it in place and
        /// returns false to leave it out. Deleted rows are dropped. Returns the rows edit left out.
        /// </summary>
        internal static List<T> Rewrite(
            LockedStorageFile file, ReadRow<T> readRow, WriteRow<T> writeRow, Func<T, T?> edit)
        {
            List<T> removed = new List<T>();

            LockedStorageFile.EditionInfo info = file.AcquireInfoForEdition();
            try
            {
                info.Reader.Seek(LockedStorageFile.DATA_OFFSET, System.IO.SeekOrigin.Begin);

                T row = new T();
                while (info.Reader.Position < info.Length)
                {
                    bool bIsDeleted = IsDeleted(info.Reader);
                    readRow(ref row, info.Reader);

                    if (bIsDeleted)
                        continue;

                    T? edited = edit(row);
                    if (!edited.HasValue)
                    {
                        removed.Add(row);
                        continue;
                    }

                    T newRow = edited.Value;
                    writeRow(ref newRow, info.Writer);
                }

                file.CommitEdition(info);
                return removed;
            }
            catch
            {
                file.RollbackEdition(info);
                throw;
            }
        }

        static void Scan(
            IFindCondition<T> condition,
            LockedStorageFile file,
            ReadRow<T> readRow,
            Func<long, T, bool> onMatch)
        {
            long length;
            PlasticBinaryReader reader = file.AcquireBinaryReader(out length);
            try
            {
                reader.Seek(LockedStorageFile.DATA_OFFSET, System.IO.SeekOrigin.Begin);

                T row = new T();
                while (reader.Position < length)
                {
                    long offset = reader.Position;
                    bool bIsDeleted = IsDeleted(reader);
                    readRow(ref row, reader);

                    if (bIsDeleted)
                        continue;

                    if (condition != null && !condition.Matches(ref row))
                        continue;

                    if (!onMatch(offset, row))
                        return;
                }
            }
            finally
            {
                file.ReleaseReader(reader);
            }
        }

        /// <summary>
        /// Peeks the id, the first field of every row, and leaves the reader at the row start.
        /// </summary>
        static bool IsDeleted(PlasticBinaryReader reader)
        {
            long offset = reader.Position;
            int id = reader.ReadInt32();
            reader.Seek(offset, System.IO.SeekOrigin.Begin);
            return id < 0;
        }
    }
}
