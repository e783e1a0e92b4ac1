using System;
using System.Collections.Generic;

using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers
{
    public static class SeidReader
    {
        /// <summary>
        /// All the rows of a seids file, with the length read and the last write time, so a
        /// cache built from them knows where to go on reading.
        /// </summary>
        internal class ContentInfo
        {
            internal List<SeidRow> Seids;
            internal long Length;
            internal DateTime LastWriteUtcTime;
        }

        public static List<SeidRow> ReadAll(LockedStorageFile file)
        {
            return Read(null, file);
        }

        internal static List<SeidRow> Read(IFindCondition<SeidRow> condition, LockedStorageFile file)
        {
            return LockedRowFile<SeidRow>.Read(condition, file, ReadRow);
        }

        internal static ContentInfo ReadAllContent(LockedStorageFile file)
        {
            ContentInfo result = new ContentInfo();
            result.Seids = new List<SeidRow>();
            result.LastWriteUtcTime = file.GetLastWriteUtcTime();

            long length;
            PlasticBinaryReader reader = file.AcquireBinaryReader(out length);
            try
            {
                reader.Seek(LockedStorageFile.DATA_OFFSET, System.IO.SeekOrigin.Begin);

                while (reader.Position < length)
                {
                    SeidRow row = new SeidRow();
                    ReadRow(ref row, reader);
                    result.Seids.Add(row);
                }

                result.Length = length;
            }
            finally
            {
                file.ReleaseReader(reader);
            }

            return result;
        }

        /// <summary>
        /// Returns the offset of the first matching row, and the row; -1 and the empty row when
        /// none matches.
        /// </summary>
        internal static long ReadOffset(IFindCondition<SeidRow> condition, out SeidRow row, LockedStorageFile file)
        {
            row = LockedRowFile<SeidRow>.ReadFirst(condition, file, ReadRow, SeidRow.Empty);
            return LockedRowFile<SeidRow>.ReadOffset(condition, file, ReadRow);
        }

        /// <summary>
        /// Reads one row: id, active and group flags, then the SEID data. The flags come first
        /// so they can be changed in place.
        /// </summary>
        internal static void ReadRow(ref SeidRow row, PlasticBinaryReader reader)
        {
            row.Id = reader.ReadInt32();
            row.IsActive = reader.ReadBoolean();
            row.IsGroup = reader.ReadBoolean();
            row.Data = reader.ReadString();
        }
    }
}
