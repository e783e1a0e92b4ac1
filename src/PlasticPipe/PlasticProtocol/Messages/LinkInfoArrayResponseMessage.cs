/*
 * Writes a version byte followed by an array of link infos encoded by ObjectSerialization, then
 * reads them back. Only version 0 is accepted.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class LinkInfoArrayResponseMessage : INetworkMessage
    {
        public byte Version;
        public LinkInfo[] LinkInfoArray;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ObjectSerialization.SerializeLinkInfoArray(LinkInfoArray, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            // How the array's length and items are laid out is decided entirely by
            // ObjectSerialization's matching pair of methods.
            LinkInfoArray = ObjectSerialization.DeserializeLinkInfoArray(reader);
        }
    }
}
