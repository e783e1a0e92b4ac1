/*
 * Writes trigger rows to a locked storage file. Write appends one row built from a TriggerInfo.
 * Update, UpdateAcl and DeleteTrigger hand LockedRowFile.Rewrite a function applied to each stored
 * row, reading with TriggerReader.ReadSingle and writing with the private Write.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers
{
    public static class TriggerWriter
    {
        public static void Write(TriggerInfo trigger, int aclId, LockedStorageFile file)
        {
            TriggerRow row = BuildRow(trigger, aclId);
            LockedRowFile<TriggerRow>.Write(ref row, file, Write);
        }

        /// <summary>
        /// Rewrites the trigger with the same id; its ACL stays as it was.
        /// </summary>
        public static void Update(TriggerInfo trigger, LockedStorageFile file)
        {
            // Rows with any other Id come back unchanged; for the matching one, the stored AclId
            // is passed to BuildRow.
            LockedRowFile<TriggerRow>.Rewrite(file, TriggerReader.ReadSingle, Write,
                (current) => current.Id == trigger.Id ? BuildRow(trigger, current.AclId) : current);
        }

        public static void UpdateAcl(int triggerId, int aclId, LockedStorageFile file)
        {
            LockedRowFile<TriggerRow>.Rewrite(file, TriggerReader.ReadSingle, Write,
                (current) =>
                {
                    // The lambda gets a copy of the struct, so setting AclId and returning the
                    // copy is what carries the change; other fields stay as read.
                    if (current.Id == triggerId)
                        current.AclId = aclId;
                    return current;
                });
        }

        public static void DeleteTrigger(int triggerId, LockedStorageFile file)
        {
            // The matching Id maps to null instead of a row, while every other row is returned as
            // is.
            LockedRowFile<TriggerRow>.Rewrite(file, TriggerReader.ReadSingle, Write,
                (current) => current.Id == triggerId ? (TriggerRow?)null : current);
        }

        internal static void WriteSingle(TriggerRow row, PlasticBinaryWriter writer)
        {
            Write(ref row, writer);
        }

        /// <summary>
        /// The field order must match TriggerReader.ReadSingle, or every later field of the row is
        /// misread.
        /// </summary>
        static void Write(ref TriggerRow row, PlasticBinaryWriter writer)
        {
            writer.WriteInt32(row.Id);
            writer.WriteInt32(row.OwnerId);
            writer.WriteInt32(row.AclId);
            writer.WriteByte(row.Type);
            writer.WriteByte(row.EventType);
            writer.WriteInt32(row.Position);
            writer.WriteString(row.Name);
            writer.WriteString(row.Path);
            writer.WriteString(row.Filter);
        }

        /// <summary>
        /// Id and FIdOwner are cast to int, and Type and EventType to byte, to fit the row fields.
        /// </summary>
        static TriggerRow BuildRow(TriggerInfo trigger, int aclId)
        {
            TriggerRow row = new TriggerRow();
            row.Id = (int)trigger.Id;
            row.OwnerId = (int)trigger.FIdOwner;
            row.AclId = aclId;
            row.Type = (byte)trigger.Type;
            row.EventType = (byte)trigger.EventType;
            row.Position = trigger.Position;
            row.Name = trigger.Name;
            row.Path = trigger.Path;
            row.Filter = trigger.Filter;
            return row;
        }
    }
}
