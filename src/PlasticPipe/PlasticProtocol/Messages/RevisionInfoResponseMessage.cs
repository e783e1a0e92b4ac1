/*
 * Returns one revision info. After the version byte, the single-revision helpers of
 * ObjectSerialization write and read the whole RevisionInfo. This class only fixes the version
 * byte in front, and any change to the layout of the info belongs in those helpers.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;
using Codice.CM.Common.Tree;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class RevisionInfoResponseMessage : INetworkMessage
    {
        public byte Version;
        public RevisionInfo RevisionInfo;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            ObjectSerialization.SerializeSingleRevisionInfo(RevisionInfo, writer);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RevisionInfo = ObjectSerialization.DeserializeSingleRevisionInfo(reader);
        }
    }
}
