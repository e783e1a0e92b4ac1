/*
 * Reads rows of the deleted repositories file through LockedRowFile. Read turns the binary fields
 * of one row back into a DeletedRepositoryRow.
 */
using System.Collections.Generic;

using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers
{
    public static class DeletedRepositoryReader
    {
        public static List<DeletedRepositoryRow> ReadAll(LockedStorageFile file)
        {
            return LockedRowFile<DeletedRepositoryRow>.Read(null, file, Read);
        }

        public static DeletedRepositoryRow ReadFirst(
            IFindCondition<DeletedRepositoryRow> condition, LockedStorageFile file)
        {
            // Returns DeletedRepositoryRow.Empty when no row matches.
            return LockedRowFile<DeletedRepositoryRow>.ReadFirst(
                condition, file, Read, DeletedRepositoryRow.Empty);
        }

        /// <summary>
        /// Reads one row: the repository row followed by the delete time.
        /// </summary>
        internal static void Read(ref DeletedRepositoryRow row, PlasticBinaryReader reader)
        {
            // Fields are read in the order DeletedRepositoryWriter writes them; changing one side
            // alone misreads the row.
            row.Id = reader.ReadUInt32();
            row.ModuleId = reader.ReadUInt32();
            row.ParentModuleId = reader.ReadUInt32();
            row.OwnerId = reader.ReadInt32();
            row.Guid = reader.ReadBytes(16);
            row.Name = reader.ReadString();
            row.DeleteTimeStamp = reader.ReadInt64();
        }
    }
}
