/*
 * Static read and write pairs for security data: credentials, SEIDs, SEID translation tables and
 * SEID arrays. Each Deserialize method reads fields in exactly the order its matching Serialize
 * method writes them. A null SEID is written as a group with empty data and password, and
 * DeserializeSEID turns exactly that combination back into null. Credentials and SEID arrays write
 * their SEIDs through SerializeSEID, so they share that null handling.
 */
using System.Collections.Generic;

namespace Codice.CM.Common.Serialization
{
    public class SerializedSecurityObjectManager
    {
        public static void SerializeCredentials(
            Credentials authentication, PlasticBinaryWriter writer)
        {
            // A leading bool separates null credentials from real ones; when true, the user SEID
            // and then the mode as a byte follow.
            if (authentication == null)
            {
                writer.WriteBool(false);
                return;
            }

            writer.WriteBool(true);
            SerializeSEID(authentication.User, writer);
            writer.WriteByte((byte)authentication.Mode);
        }

        public static Credentials DeserializeCredentials(
            PlasticBinaryReader reader)
        {
            if (!reader.ReadBoolean())
                return null;

            SEID user = SerializedSecurityObjectManager.DeserializeSEID(reader);
            SEIDWorkingMode mode = (SEIDWorkingMode)reader.ReadByte();
            return new Credentials(user, mode);
        }

        public static void SerializeSEID(
            SEID seid, PlasticBinaryWriter writer)
        {
            // This placeholder is the pattern DeserializeSEID recognizes as null.
            if (seid == null)
                seid = new SEID(string.Empty, true, string.Empty);

            // Null Data or Password are written as empty strings, so they read back as empty
            // strings. For example, a non-group SEID with null Data comes back with empty Data,
            // while a group SEID with null Data and Password comes back as null.
            writer.WriteString(seid.Data == null ?
                string.Empty : seid.Data);
            writer.WriteBool(seid.IsGroup);
            writer.WriteString(seid.Password == null ?
                string.Empty : seid.Password);
        }

        public static SEID DeserializeSEID(
            PlasticBinaryReader reader)
        {
            string data = reader.ReadString();
            bool isGroup = reader.ReadBoolean();
            string password = reader.ReadString();

            // Any group SEID that really has empty data and password also reads back as null,
            // because it cannot be told apart from the placeholder.
            if (isGroup && data == string.Empty && password == string.Empty)
                return null;

            return new SEID(data, isGroup, password);
        }

        public static void SerializeSEIDTranslationTable(
            SEIDTranslationTable table, PlasticBinaryWriter writer)
        {
            // A null table or null Entries is written as zero entries; reading that back gives a
            // table whose Entries is an empty array, not null.
            if (table == null || table.Entries == null)
            {
                writer.WriteInt32(0);
                return;
            }

            writer.WriteInt32(table.Entries.Length);
            for (int i = 0; i < table.Entries.Length; i++)
            {
                SerializeSEIDTranslationEntry(table.Entries[i], writer);
            }
        }

        public static SEIDTranslationTable DeserializeSEIDTranslationTable(
            PlasticBinaryReader reader)
        {
            int length = reader.ReadInt32();

            SEIDTranslationTable table = new SEIDTranslationTable();
            List<SEIDTranslationEntry> entries = new List<SEIDTranslationEntry>();
            for (int i = 0; i < length; i++)
            {
                entries.Add(DeserializeSEIDTranslationEntry(reader));
            }
            table.Entries = entries.ToArray();

            return table;
        }

        public static void SerializeSEIDTranslationEntry(
            SEIDTranslationEntry entry, PlasticBinaryWriter writer)
        {
            // The entry itself must not be null, since its names are read directly.
            writer.WriteString(entry.OldName);
            writer.WriteString(entry.NewName);
        }

        public static SEIDTranslationEntry DeserializeSEIDTranslationEntry(
            PlasticBinaryReader reader)
        {
            SEIDTranslationEntry entry = new SEIDTranslationEntry();
            entry.OldName = reader.ReadString();
            entry.NewName = reader.ReadString();
            return entry;
        }

        public static void SerializeSEIDArray(
            SEID[] seids, PlasticBinaryWriter writer)
        {
            // The array itself must not be null, because its Length is read directly; null items
            // are fine and go through the SEID placeholder.
            writer.WriteInt32(seids.Length);

            for (int i = 0; i < seids.Length; i++)
            {
                SerializeSEID(seids[i], writer);
            }
        }

        public static SEID[] DeserializeSEIDArray(
            PlasticBinaryReader reader)
        {
            int size = reader.ReadInt32();

            List<SEID> result = new List<SEID>();

            for (int i = 0; i < size; i++)
            {
                // Null-placeholder SEIDs come back as null items, keeping each item at its
                // original index.
                result.Add(DeserializeSEID(reader));
            }

            return result.ToArray();
        }
    }
}
