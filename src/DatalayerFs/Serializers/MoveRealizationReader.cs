/*
 * Reads move realization rows, which hold strings and so vary in length, through LockedRowFile,
 * handing it the Read method below as the per-row reader. Rows with a negative id are skipped as
 * deleted, and a null condition keeps every other row.
 */
using System.Collections.Generic;

using Codice.CM.Common.Serialization;

using DatalayerFs.DataQueries.Replication;

namespace DatalayerFs.Serializers
{
    public static class MoveRealizationReader
    {
        public static List<MoveRealizationRow> ReadAll(LockedStorageFile file)
        {
            return Read(null, file);
        }

        internal static List<MoveRealizationRow> Read(
            IFindCondition<MoveRealizationRow> condition, LockedStorageFile file)
        {
            // The method group Read binds to the ref-row overload, which matches the ReadRow
            // delegate.
            return LockedRowFile<MoveRealizationRow>.Read(condition, file, Read);
        }

        internal static List<long> ReadOffsets(
            IFindCondition<MoveRealizationRow> condition, LockedStorageFile file)
        {
            return LockedRowFile<MoveRealizationRow>.ReadOffsets(condition, file, Read);
        }

        /// <summary>
        /// Adds the id and guid of the move realizations the filter takes, like the guid table
        /// of the fixed-row files.
        /// </summary>
        internal static unsafe void ReadGuidTable<Key, Value>(
            Dictionary<Key, Value> result, ITableFilter<Key, Value> filter, LockedStorageFile file)
        {
            foreach (MoveRealizationRow row in ReadAll(file))
            {
                IdGuidRow idGuid = new IdGuidRow();
                idGuid.Id = row.Id;
                // FixedElementField addresses the first byte of the IdGuidRow fixed buffer, so the
                // guid array is copied into it.
                ByteArrayCopier.Copy(row.Guid, &idGuid.Guid.FixedElementField);

                TablePair<Key, Value> pair;
                if (!filter.Matches(ref idGuid, out pair))
                    continue;

                // Dictionary.Add throws if the filter yields a key already in the result.
                result.Add(pair.Key, pair.Value);
                // Reading stops once filter.IsEmpty turns true, after the current pair has been
                // added.
                if (filter.IsEmpty)
                    return;
            }
        }

        /// <summary>
        /// Reads one row at the reader position.
        /// </summary>
        internal static void Read(ref MoveRealizationRow row, PlasticBinaryReader reader)
        {
            // Fields are read in stored order with the guid last, so the writer must use the same
            // order and exactly 16 guid bytes.
            row.Id = reader.ReadInt32();
            row.OwnerId = reader.ReadInt32();
            row.ItemId = reader.ReadInt32();
            row.SrcRevId = reader.ReadInt32();
            row.DstRevId = reader.ReadInt32();
            row.SrcPath = reader.ReadString();
            row.DstPath = reader.ReadString();
            row.Timestamp = reader.ReadInt64();
            row.Guid = reader.ReadBytes(16);
        }
    }
}
