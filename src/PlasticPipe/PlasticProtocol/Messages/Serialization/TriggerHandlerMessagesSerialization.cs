/*
 * Writes and reads trigger descriptions on the binary protocol, either one at a time or as an
 * array. Each trigger is laid out as id, name, position, type, event type, path, filter and owner,
 * and an id of -5 stands for a null trigger. The single form writes the owner in full. The array
 * form writes a 16-bit id per entry, then one table of owners after all entries, which the reader
 * resolves in a second pass. A flag on each method converts trigger type numbers to or from an
 * older numbering through TriggerTypeConverter.
 */
using System;
using System.IO;
using System.Collections;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    public static class TriggerHandlerMessagesSerialization
    {
        /// <summary>
        /// 
        ///                            DESERIALIZE
        /// 
        ///      NOTE that this implementation can NOT be externalized to the 
        ///   common project because it uses the object manager to resolve the 
        ///                     seids (owner field)
        /// 
        /// </summary>
        public static TriggerInfo DeserializeTriggerInfo(
            PlasticBinaryReader reader,
            bool bConvertTriggerTypeFromFive)
        {
            long id = reader.ReadInt64();

            // For a null trigger, the -5 sentinel is the whole record, matching what
            // SerializeTriggerInfo writes for null input.
            if (id == NULL_TRIGGER_TAG)
                return null;

            TriggerInfo result = new TriggerInfo();
            result.Id = id;
            result.Name = reader.ReadString();
            result.Position = reader.ReadInt32();
            int triggerType = reader.ReadInt32();
            // The raw type must be read before any conversion, because the older numbering differs
            // from EnumTriggerType for values of 2 and above.
            if (bConvertTriggerTypeFromFive)
                result.Type = TriggerTypeConverter.ConvertFrom5_0_To_5_4(triggerType);
            else
                result.Type = (EnumTriggerType)triggerType;
            result.EventType = (EnumTriggerEventType)reader.ReadInt32();
            result.Path = reader.ReadString();
            result.Filter = reader.ReadString();

            //  NOTE that this owner cannot be deserialized in the common project
            //  because it uses the object manager to resolve the seids.
            result.Owner =  SerializedSecurityObjectManager.DeserializeSEID(reader);
            
            return result;
        }

        public static void SerializeTriggerInfo(
            TriggerInfo trInfo,
            PlasticBinaryWriter writer,
            bool bConvertTriggerTypeToFive)
        {
            // Writing only the sentinel keeps the reader in step, since it reads the id and stops.
            if (trInfo == null)
            {
                writer.WriteInt64(NULL_TRIGGER_TAG);
                return;
            }

            writer.WriteInt64(trInfo.Id);

            // Null strings are replaced with empty ones on the passed object itself, so the caller
            // sees the change after the call.
            if (trInfo.Name == null)
                trInfo.Name = string.Empty;

            writer.WriteString(trInfo.Name);
            writer.WriteInt32(trInfo.Position);

            if (bConvertTriggerTypeToFive)
                writer.WriteInt32(TriggerTypeConverter.ConvertFrom5_4_To_5_0(trInfo.Type));
            else
                writer.WriteInt32((int)trInfo.Type);

            writer.WriteInt32((int)trInfo.EventType);

            if (trInfo.Path == null)
                trInfo.Path = string.Empty;

            writer.WriteString(trInfo.Path);

            if (trInfo.Filter == null)
                trInfo.Filter = string.Empty;

            writer.WriteString(trInfo.Filter);

            SerializedSecurityObjectManager.SerializeSEID(
                trInfo.Owner, writer);
        }

        public static void SerializeTriggerInfoArray(
            TriggerInfo[] trInfos,
            PlasticBinaryWriter writer,
            bool bConvertTriggerTypeToFive)
        {
            // A null array and an empty one both serialize as count 0, and
            // DeserializeTriggerInfoArray returns an empty array for that, not null.
            if (trInfos == null || trInfos.Length == 0)
            {
                writer.WriteInt32(0);
                return;
            }

            writer.WriteInt32(trInfos.Length);   

            // Collects the owners of all entries, so each entry writes only a 16-bit id and the
            // owner table is written once, after the loop.
            Hashtable seidsHash = new Hashtable();

            foreach (TriggerInfo trInfo in trInfos)
            {
                // A null entry writes only the sentinel and adds nothing to the owner table.
                if (trInfo == null)
                {
                    writer.WriteInt64(NULL_TRIGGER_TAG);
                    continue;
                }

                writer.WriteInt64(trInfo.Id);

                writer.WriteString(trInfo.Name);
                writer.WriteInt32(trInfo.Position);

                if (bConvertTriggerTypeToFive)
                    writer.WriteInt32(TriggerTypeConverter.ConvertFrom5_4_To_5_0(trInfo.Type));
                else
                    writer.WriteInt32((int)trInfo.Type);

                writer.WriteInt32((int)trInfo.EventType);

                writer.WriteString(trInfo.Path);

                writer.WriteString(trInfo.Filter);

                writer.WriteInt16(SerializationHelper.GetObjectIdFromCache(
                    trInfo.Owner, seidsHash));
            }

            // The table must follow the entries, because the reader reads every entry before it
            // reads the table.
            SerializationHelper helper = new SerializationHelper();
            helper.SerializeSEIDHashtable(seidsHash, writer);
        }

        public static TriggerInfo[] DeserializeTriggerInfoArray(
            PlasticBinaryReader reader,
            bool bConvertTriggerTypeFromFive)
        {
            int arrLen = reader.ReadInt32();

            if (arrLen == 0)
                return new TriggerInfo[0];

            SerializedObjectManager objectManager =
                new SerializedObjectManager(
                    new Hashtable(), true, true);

            // Null entries stay null in the result, at their original positions.
            TriggerInfo[] info = new TriggerInfo[arrLen];

            //---------------  TRIGGER ARRAY: FIRST PASS
            // the seids are left pointing to object ids, and resolved in the second pass

            for (int i = 0; i < arrLen; i++)
            {
                long id = reader.ReadInt64();

                if (id == NULL_TRIGGER_TAG)
                {
                    info[i] = null;
                    continue;
                }

                TriggerInfo result = new TriggerInfo();
                result.Id = id;
                result.Name = reader.ReadString();
                result.Position = reader.ReadInt32();
                int triggerType = reader.ReadInt32();
                if (bConvertTriggerTypeFromFive)
                    result.Type = TriggerTypeConverter.ConvertFrom5_0_To_5_4(triggerType);
                else
                    result.Type = (EnumTriggerType)triggerType;
                result.EventType = (EnumTriggerEventType)reader.ReadInt32();
                result.Path = reader.ReadString();
                result.Filter = reader.ReadString();
                // The owner is a placeholder SEID whose text is the 16-bit id written by the
                // serializer; it has meaning only after the second pass.
                result.Owner = new SEID(
                    reader.ReadInt16().ToString(), false);

                info[i] = result;
            }

            //------------------- SECOND PASS (RESOLVE SEIDS)

            SerializationHelper helper = new SerializationHelper();
            // The owner table is read only after every entry, matching the order in which
            // SerializeTriggerInfoArray writes.
            SEID[] resolvedSEIDs = helper.DeserializeSEIDArray(reader);

            foreach(TriggerInfo trInfo in info)
            {
                if (trInfo == null)
                    continue;

                // Each placeholder owner is replaced by what ResolveSEIDField returns for it
                // against the table.
                trInfo.Owner = helper.ResolveSEIDField(
                    trInfo.Owner, resolvedSEIDs);
            }

            return info;
        }

        internal static class TriggerTypeConverter
        {
            /// <summary>
            /// Old values below 2 map unchanged, 2 has no counterpart and throws, and higher values
            /// drop by one: old 3 becomes 2, and old 5 becomes 4.
            /// </summary>
            internal static EnumTriggerType ConvertFrom5_0_To_5_4(int triggerType_5_0)
            {
                //before the checkout trigger type,
                //the value was the same
                if (triggerType_5_0 < CHECKOUT_TRIGGER_TYPE_5_0)
                {
                    return (EnumTriggerType)triggerType_5_0;
                }

                //checkout trigger was removed from 5.4
                if (triggerType_5_0 == CHECKOUT_TRIGGER_TYPE_5_0)
                {
                    throw new Exception("Checkout trigger doesn't exist in Plastic >= 5.4");
                }

                //the rest are -1 shifted
                return (EnumTriggerType)(triggerType_5_0 - 1);
            }

            /// <summary>
            /// Values 0 and 1 stay as they are and any other value gains one, so 2 becomes 3, which
            /// ConvertFrom5_0_To_5_4 turns back into 2.
            /// </summary>
            internal static int ConvertFrom5_4_To_5_0(EnumTriggerType type)
            {
                if ((int)type >= 0 && (int)type < CHECKOUT_TRIGGER_TYPE_5_0)
                {
                    return (int)type;
                }

                //the rest are +1 shifted
                return (int)type + 1;
            }

            const int CHECKOUT_TRIGGER_TYPE_5_0 = 2;
        }

        /// <summary>
        /// A trigger whose id is -5 would be read back as null, because the reader checks only the
        /// id.
        /// </summary>
        const long NULL_TRIGGER_TAG = -5;
    }
}
