/*
 * Asks for a tree for one item against a merge source. It sends the version byte, then the merge
 * source written by its own Serialize, then the item id. The merge source decides its own length,
 * so ItemId can only be read after MergeSource.Deserialize has consumed its bytes.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetChangesetTreeForVirtualRevisionMessage : INetworkMessage
    {
        public byte Version;
        public SerializedMergeSource MergeSource;
        public long ItemId;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            MergeSource.Serialize(writer);

            writer.WriteInt64(ItemId);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            MergeSource = new SerializedMergeSource(null);
            MergeSource.Deserialize(reader);

            ItemId = reader.ReadInt64();
        }
    }
}
