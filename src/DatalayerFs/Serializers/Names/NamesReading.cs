/*
 * Reads back the name records that NameWriter appends: strings stored one after another, each
 * identified by the position where it starts. Every public method acquires a binary reader and
 * returns it to the file in a finally block, so the reader is released even when reading throws.
 * Read, ReadOffsets and FindNameOffset scan forward from the reader's position, reading one string
 * per step until the position reaches the mapped size reported at acquisition. ReadNamesList and
 * ReadName instead seek directly to offsets the caller already knows. The position recorded before
 * each ReadString is the same value NameWriter returned for that name.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers.Names
{
    /// <summary>
    /// Names[i] is the string that starts at Offsets[i]. Read fills both lists in step, so they
    /// always have the same length.
    /// </summary>
    public class NamesData
    {
        public List<string> Names = new List<string>();
        public List<Int64> Offsets = new List<Int64>();
    }

    public static class NameReader
    {
        public static NamesData Read(LockedStorageFile file)
        {
            NamesData data = new NamesData();

            long mappedSize;
            PlasticBinaryReader reader = file.AcquireBinaryReader(out mappedSize);

            try
            {
                // The loop stops when the position reaches mappedSize, the size reported when the
                // reader was acquired. Each pass records the start position before ReadString
                // moves past the record.
                while(reader.Position < mappedSize)
                {
                    data.Offsets.Add(reader.Position);
                    data.Names.Add(reader.ReadString());
                }

                return data;
            }
            finally
            {
                file.ReleaseReader(reader);
            }
        }

        /// <summary>
        /// Names come back in the order of the offsets, and a repeated offset yields the name
        /// again. Each offset must be the start of a record, because ReadName seeks there and reads
        /// a string with no further check.
        /// </summary>
        public static List<string> ReadNamesList(
            IEnumerable<long> offsets,
            LockedStorageFile file)
        {
            List<string> names = new List<string>();

            long mappedSize;
            PlasticBinaryReader reader = file.AcquireBinaryReader(out mappedSize);

            try
            {
                foreach(long offset in offsets)
                {
                    names.Add(ReadName(
                        offset, reader));
                }
                return names;
            }
            finally
            {
                file.ReleaseReader(reader);
            }
        }

        public static string ReadName(long offset, LockedStorageFile file)
        {
            long mappedSize;
            PlasticBinaryReader reader = file.AcquireBinaryReader(out mappedSize);

            try
            {
                return ReadName(offset, reader);
            }
            finally
            {
                file.ReleaseReader(reader);
            }
        }

        /// <summary>
        /// Collects the start offset of every record whose string satisfies condition. Each record
        /// has its own offset, so a name stored twice contributes two entries.
        /// </summary>
        internal static HashSet<long> ReadOffsets(
            Func<string, bool> condition, LockedStorageFile file)
        {
            HashSet<long> offsets = new HashSet<long>();

            long mappedSize;
            PlasticBinaryReader reader = file.AcquireBinaryReader(out mappedSize);

            try
            {
                while (reader.Position < mappedSize)
                {
                    long nameOffset = reader.Position;

                    if (condition(reader.ReadString()))
                        offsets.Add(nameOffset);
                }
                return offsets;
            }
            finally
            {
                file.ReleaseReader(reader);
            }
        }

        /// <summary>
        /// Seeks from the beginning, so the reader's current position does not matter. This is why
        /// ReadNamesList can read offsets in any order with a single reader.
        /// </summary>
        internal static string ReadName(long offset, PlasticBinaryReader reader)
        {
            reader.Seek(offset, SeekOrigin.Begin);
            return reader.ReadString();
        }

        /// <summary>
        /// A linear scan that compares with string ==, which is ordinal and case-sensitive. It
        /// returns the offset of the first matching record, or -1 if the scan reaches mappedSize
        /// without a match.
        /// </summary>
        internal static long FindNameOffset(string name, LockedStorageFile file)
        {
            long mappedSize;
            PlasticBinaryReader reader = file.AcquireBinaryReader(out mappedSize);

            try
            {
                while (reader.Position < mappedSize)
                {
                    long offset = reader.Position;
                    string currentName = reader.ReadString();

                    if (currentName == name)
                        return offset;
                }
                return -1;
            }
            finally
            {
                file.ReleaseReader(reader);
            }
        }
    }
}
