/*
 * Serializes move realization rows into a LockedStorageFile, one row or a list, by handing
 * LockedRowFile a Write method that emits each field in turn. The internal by-value overload lets
 * other code write a row straight to a PlasticBinaryWriter with the same field sequence.
 */
using System.Collections.Generic;

using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers
{
    public static class MoveRealizationWriter
    {
        public static void Write(MoveRealizationRow row, LockedStorageFile file)
        {
            LockedRowFile<MoveRealizationRow>.Write(ref row, file, Write);
        }

        public static void Write(List<MoveRealizationRow> rows, LockedStorageFile file)
        {
            LockedRowFile<MoveRealizationRow>.Write(rows, file, Write);
        }

        internal static void Write(MoveRealizationRow row, PlasticBinaryWriter writer)
        {
            Write(ref row, writer);
        }

        /// <summary>
        /// The field order is fixed: five int32 ids, source path, destination path, an int64
        /// timestamp, then the guid bytes. A reader must consume them in exactly this order.
        /// </summary>
        static void Write(ref MoveRealizationRow row, PlasticBinaryWriter writer)
        {
            writer.WriteInt32(row.Id);
            writer.WriteInt32(row.OwnerId);
            writer.WriteInt32(row.ItemId);
            writer.WriteInt32(row.SrcRevId);
            writer.WriteInt32(row.DstRevId);
            writer.WriteString(row.SrcPath);
            writer.WriteString(row.DstPath);
            writer.WriteInt64(row.Timestamp);
            writer.WriteBytes(row.Guid);
        }
    }
}
