/*
 * Carries merge requests built around a SerializedMergeSource. CalculateMergeMessage sends only
 * the source, and MergeToMessage adds a comment after it. Both write Version before the merge
 * source, even though the field is declared after it. Both default Version to 1 and accept version
 * zero or one when reading.
 */
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CalculateMergeMessage : INetworkMessage
    {
        public SerializedMergeSource MergeSource;
        public byte Version = 1;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            MergeSource.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            // The merge source is created empty and then filled by its own Deserialize, which must
            // read back what its Serialize wrote.
            MergeSource = new SerializedMergeSource(null);
            MergeSource.Deserialize(reader);
        }
    }

    public class MergeToMessage : INetworkMessage
    {
        public SerializedMergeSource MergeSource;
        public string Comment;
        public byte Version = 1;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            MergeSource.Serialize(writer);
            // Comment comes after the merge source, and Deserialize must read it in that same
            // position.
            writer.WriteString(Comment);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);

            MergeSource = new SerializedMergeSource(null);
            MergeSource.Deserialize(reader);
            Comment = reader.ReadString();
        }
    }
}
