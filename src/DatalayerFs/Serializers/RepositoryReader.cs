/*
 * Reads repository rows from a LockedStorageFile, decoding each one with Read. It picks rows
 * either by the first match of a condition or by a selection that compares every row with the best
 * found so far.
 */
using System.Collections.Generic;

using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers
{
    public static class RepositoryReader
    {
        public static List<RepositoryRow> ReadAll(LockedStorageFile file)
        {
            return LockedRowFile<RepositoryRow>.Read(null, file, Read);
        }

        public static RepositoryRow ReadFirst(IFindCondition<RepositoryRow> condition, LockedStorageFile file)
        {
            return LockedRowFile<RepositoryRow>.ReadFirst(condition, file, Read, RepositoryRow.Empty);
        }

        internal static RepositoryRow Select(ISelectFunction<RepositoryRow> select, LockedStorageFile file)
        {
            // Because this starts from Empty, an empty file or a selector that never chooses a row
            // returns Empty.
            RepositoryRow result = RepositoryRow.Empty;
            foreach (RepositoryRow row in ReadAll(file))
            {
                // The foreach variable is read-only and cannot be passed by ref, so a copy is
                // made.
                RepositoryRow current = row;
                if (select.IsSelected(ref current, ref result))
                    result = current;
            }

            return result;
        }

        /// <summary>
        /// Reads one row: id, module, parent module, owner, guid and name.
        /// </summary>
        internal static void Read(ref RepositoryRow row, PlasticBinaryReader reader)
        {
            // Field order must match RepositoryWriter.WriteSingleRepository.
            row.Id = reader.ReadUInt32();
            row.ModuleId = reader.ReadUInt32();
            row.ParentModuleId = reader.ReadUInt32();
            row.OwnerId = reader.ReadInt32();
            row.Guid = reader.ReadBytes(16);
            row.Name = reader.ReadString();
        }
    }
}
