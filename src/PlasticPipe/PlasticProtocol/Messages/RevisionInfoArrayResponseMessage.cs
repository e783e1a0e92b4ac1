/*
 * Returns an array of revision infos. After the version byte the RevisionInfoArray writes itself,
 * and on read a new instance built with a null argument is filled by its own Deserialize.
 * RevisionInfos must be set before Serialize is called.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;
using Codice.CM.Common.Tree;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class RevisionInfoArrayResponseMessage : INetworkMessage
    {
        public byte Version;
        public RevisionInfoArray RevisionInfos;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            RevisionInfos.Serialize(writer);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RevisionInfos = new RevisionInfoArray(null);
            RevisionInfos.Deserialize(reader);
        }
    }
}
