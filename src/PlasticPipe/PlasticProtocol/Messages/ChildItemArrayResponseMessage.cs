/*
 * Wraps an array of child items for transport. After the version byte, the whole array, including
 * any count or null handling, is written and read by the shared item-handler serializer. This
 * class only fixes the position of the version byte in front of it.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;
using Codice.CM.Common.Tree;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ChildItemArrayResponseMessage : INetworkMessage
    {
        public byte Version;
        public ChildItem[] ChildItems;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            ItemHandlerMessagesSerialization.SerializeChildItemArray(ChildItems, writer);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            ChildItems = ItemHandlerMessagesSerialization.DeserializeChildItemArray(reader);
        }
    }
}
