/*
 * Writes a destination repository id, the translation mode as one byte, a translation table and a
 * 64-bit Timespan. Deserialize reads them back in the same order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ImportPackageMessage : INetworkMessage
    {
        public byte Version;

        public RepId DstRepId;
        public EnumReplicationSEIDTranslationMode TranslationMode;
        public SEIDTranslationTable TranslationTable;
        public long Timespan;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(DstRepId, writer);
            // The mode travels as a single byte, so both sides must agree on that width. Reading
            // it with anything other than ReadByte would shift every later field.
            writer.WriteByte((byte)TranslationMode);
            SerializedSecurityObjectManager.SerializeSEIDTranslationTable(
                TranslationTable, writer);
            writer.WriteInt64(Timespan);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            DstRepId = SerializedObjectManager.DeserializeRepId(reader);
            TranslationMode = (EnumReplicationSEIDTranslationMode)reader.ReadByte();
            TranslationTable = SerializedSecurityObjectManager.DeserializeSEIDTranslationTable(
                reader);
            Timespan = reader.ReadInt64();
        }
    }
}
