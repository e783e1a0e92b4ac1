/*
 * Writes repository rows to a LockedStorageFile and edits them by rewriting the whole file. Each
 * change is a function that LockedRowFile.Rewrite applies to every row, decoding with
 * RepositoryReader.Read and encoding with WriteSingleRepository. Returning the row keeps it,
 * changed or not, while returning null drops it. The dropped rows come back as the list the remove
 * methods return.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers
{
    public static class RepositoryWriter
    {
        public static void Write(ref RepositoryRow row, LockedStorageFile file)
        {
            LockedRowFile<RepositoryRow>.Write(ref row, file, WriteSingleRepository);
        }

        public static void WriteSingleRepository(ref RepositoryRow row, PlasticBinaryWriter writer)
        {
            writer.WriteUInt32(row.Id);
            writer.WriteUInt32(row.ModuleId);
            writer.WriteUInt32(row.ParentModuleId);
            writer.WriteInt32(row.OwnerId);
            writer.WriteBytes(row.Guid);
            writer.WriteString(row.Name);
        }

        public static void UpdateOwner(RepId repId, int ownerId, LockedStorageFile file)
        {
            // row is a by-value copy of the struct, so the change only lands because the edited
            // copy is returned.
            Rewrite(file, (row) =>
            {
                // Both Id and ModuleId must match, so with repId (5, 0) only that row changes, and
                // a row such as (5, 3) keeps its owner.
                if (IsRepository(row, repId))
                    row.OwnerId = ownerId;
                return row;
            });
        }

        public static void RenameRepository(RepId repId, string newName, LockedStorageFile file)
        {
            Rewrite(file, (row) =>
            {
                if (IsRepository(row, repId))
                    row.Name = newName;
                return row;
            });
        }

        /// <summary>
        /// A module can move under another module of its repository when renamed.
        /// </summary>
        public static void RenameModule(RepId repId, uint parentModuleId, string newName, LockedStorageFile file)
        {
            Rewrite(file, (row) =>
            {
                if (!IsRepository(row, repId))
                    return row;

                row.ParentModuleId = parentModuleId;
                row.Name = newName;
                return row;
            });
        }

        /// <summary>
        /// Returns the removed row, or the empty row.
        /// </summary>
        public static RepositoryRow RemoveModule(RepId repId, LockedStorageFile file)
        {
            // If several rows match, only the first removed one is returned.
            List<RepositoryRow> removed = Rewrite(file,
                (row) => IsRepository(row, repId) ? (RepositoryRow?)null : row);

            return removed.Count == 0 ? RepositoryRow.Empty : removed[0];
        }

        /// <summary>
        /// Removes the repository and all its modules; returns the removed rows.
        /// </summary>
        public static List<RepositoryRow> RemoveRepository(uint id, LockedStorageFile file)
        {
            // ModuleId is not checked, so id 5 drops (5,0), (5,3) and (5,7) alike.
            return Rewrite(file, (row) => row.Id == id ? (RepositoryRow?)null : row);
        }

        static bool IsRepository(RepositoryRow row, RepId repId)
        {
            return row.Id == repId.Id && row.ModuleId == repId.ModuleId;
        }

        static List<RepositoryRow> Rewrite(LockedStorageFile file, System.Func<RepositoryRow, RepositoryRow?> edit)
        {
            return LockedRowFile<RepositoryRow>.Rewrite(
                file, RepositoryReader.Read, WriteSingleRepository, edit);
        }
    }
}
