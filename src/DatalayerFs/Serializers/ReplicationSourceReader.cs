/*
 * Reads replication source rows from a LockedStorageFile by giving LockedRowFile the Read method
 * below, which decodes one row at the current reader position. ReadFirst supplies
 * ReplicationSourceRow.Empty as the row for no match, which can be tested with IsEmpty.
 */
using System.Collections.Generic;

using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers
{
    public static class ReplicationSourceReader
    {
        public static List<ReplicationSourceRow> ReadAll(LockedStorageFile file)
        {
            return Read(null, file);
        }

        internal static List<ReplicationSourceRow> Read(
            IFindCondition<ReplicationSourceRow> condition, LockedStorageFile file)
        {
            return LockedRowFile<ReplicationSourceRow>.Read(condition, file, Read);
        }

        public static ReplicationSourceRow ReadFirst(
            IFindCondition<ReplicationSourceRow> condition, LockedStorageFile file)
        {
            return LockedRowFile<ReplicationSourceRow>.ReadFirst(
                condition, file, Read, ReplicationSourceRow.Empty);
        }

        /// <summary>
        /// Reads one row at the reader position: id, guid, server and repository.
        /// </summary>
        internal static void Read(ref ReplicationSourceRow row, PlasticBinaryReader reader)
        {
            // Must stay in step with ReplicationSourceWriter.Write field by field, or the row is
            // misread.
            row.Id = reader.ReadInt32();
            row.Guid = reader.ReadBytes(16);
            row.Server = reader.ReadString();
            row.Repository = reader.ReadString();
        }
    }
}
