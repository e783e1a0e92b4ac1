/*
 * Reads trigger rows from a locked storage file through LockedRowFile, with ReadSingle decoding
 * each row. ReadAll passes a null condition to Read. ReadFirst passes TriggerRow.Empty, whose Id
 * of -1 is what TriggerRow.IsEmpty tests.
 */
using System.Collections.Generic;

using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers
{
    public static class TriggerReader
    {
        public static List<TriggerRow> ReadAll(LockedStorageFile file)
        {
            return Read(null, file);
        }

        internal static List<TriggerRow> Read(IFindCondition<TriggerRow> condition, LockedStorageFile file)
        {
            return LockedRowFile<TriggerRow>.Read(condition, file, ReadSingle);
        }

        public static TriggerRow ReadFirst(IFindCondition<TriggerRow> condition, LockedStorageFile file)
        {
            return LockedRowFile<TriggerRow>.ReadFirst(condition, file, ReadSingle, TriggerRow.Empty);
        }

        /// <summary>
        /// Reads one row at the reader position.
        /// </summary>
        internal static void ReadSingle(ref TriggerRow row, PlasticBinaryReader reader)
        {
            // Fields are read in exactly the order TriggerWriter writes them: three ints, two
            // bytes, an int and three strings.
            row.Id = reader.ReadInt32();
            row.OwnerId = reader.ReadInt32();
            row.AclId = reader.ReadInt32();
            row.Type = reader.ReadByte();
            row.EventType = reader.ReadByte();
            row.Position = reader.ReadInt32();
            row.Name = reader.ReadString();
            row.Path = reader.ReadString();
            row.Filter = reader.ReadString();
        }
    }
}
