/*
 * Writes a version byte and a single link info encoded by ObjectSerialization, then reads them
 * back in that order. Reading throws for any version byte other than 0.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class LinkInfoResponseMessage : INetworkMessage
    {
        public byte Version;
        public LinkInfo LinkInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ObjectSerialization.SerializeSingleLinkInfo(LinkInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            LinkInfo = ObjectSerialization.DeserializeSingleLinkInfo(reader);
        }
    }
}
