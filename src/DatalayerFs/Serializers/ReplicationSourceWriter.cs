/*
 * Converts ReplicationSource objects into rows and stores them in a LockedStorageFile. It either
 * writes one row or rewrites the whole file through LockedRowFile.Rewrite, with
 * ReplicationSourceReader.Read and this Write as the decoder and encoder.
 */
using Codice.CM.Common.Serialization;
using Codice.CM.Data;

namespace DatalayerFs.Serializers
{
    public static class ReplicationSourceWriter
    {
        public static void Write(ReplicationSource source, LockedStorageFile file)
        {
            ReplicationSourceRow row = BuildRow(source);
            LockedRowFile<ReplicationSourceRow>.Write(ref row, file, Write);
        }

        /// <summary>
        /// Rewrites the file with the source's server and repository changed.
        /// </summary>
        public static void Update(ReplicationSource source, LockedStorageFile file)
        {
            ReplicationSourceRow updated = BuildRow(source);

            // Rows are matched by Id only and replaced whole, guid included. When no row has that
            // Id, every row is written back unchanged.
            LockedRowFile<ReplicationSourceRow>.Rewrite(file, ReplicationSourceReader.Read, Write,
                (row) => row.Id == updated.Id ? updated : row);
        }

        internal static void Write(ReplicationSourceRow row, PlasticBinaryWriter writer)
        {
            Write(ref row, writer);
        }

        static void Write(ref ReplicationSourceRow row, PlasticBinaryWriter writer)
        {
            // Field order must match ReplicationSourceReader.Read.
            writer.WriteInt32(row.Id);
            writer.WriteBytes(row.Guid);
            writer.WriteString(row.Server);
            writer.WriteString(row.Repository);
        }

        static ReplicationSourceRow BuildRow(ReplicationSource source)
        {
            ReplicationSourceRow row = new ReplicationSourceRow();
            // ObjId is cast to int to fit the row's int Id.
            row.Id = (int)source.ObjId;
            row.Guid = source.GUID.ToByteArray();
            row.Server = source.Server;
            row.Repository = source.Repository;
            return row;
        }
    }
}
