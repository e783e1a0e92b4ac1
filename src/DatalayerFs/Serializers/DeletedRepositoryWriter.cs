/*
 * Writes deleted repository rows through LockedRowFile, either one row or a list, and removes a
 * row by rewriting the file without it.
 */
using System.Collections.Generic;

using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers
{
    public static class DeletedRepositoryWriter
    {
        public static void Write(ref DeletedRepositoryRow row, LockedStorageFile file)
        {
            LockedRowFile<DeletedRepositoryRow>.Write(ref row, file, Write);
        }

        public static void WriteAll(List<DeletedRepositoryRow> rows, LockedStorageFile file)
        {
            LockedRowFile<DeletedRepositoryRow>.Write(rows, file, Write);
        }

        /// <summary>
        /// Returns the removed row, or the empty row.
        /// </summary>
        public static DeletedRepositoryRow RemoveRepository(uint id, uint moduleId, LockedStorageFile file)
        {
            // The lambda returns null for the row that has both the id and the module id, which
            // drops it from the rewritten file; every other row is kept as it is.
            List<DeletedRepositoryRow> removed = LockedRowFile<DeletedRepositoryRow>.Rewrite(
                file, DeletedRepositoryReader.Read, Write,
                (row) => row.Id == id && row.ModuleId == moduleId ? (DeletedRepositoryRow?)null : row);

            // If more than one row was removed, only the first is returned.
            return removed.Count == 0 ? DeletedRepositoryRow.Empty : removed[0];
        }

        static void Write(ref DeletedRepositoryRow row, PlasticBinaryWriter writer)
        {
            // Field order mirrors DeletedRepositoryReader.Read.
            writer.WriteUInt32(row.Id);
            writer.WriteUInt32(row.ModuleId);
            writer.WriteUInt32(row.ParentModuleId);
            writer.WriteInt32(row.OwnerId);
            writer.WriteBytes(row.Guid);
            writer.WriteString(row.Name);
            writer.WriteInt64(row.DeleteTimeStamp);
        }
    }
}
