/*
 * Sends a repository id and an array of object ids. After the version byte the LongArray writes
 * itself, and on read a LongArray created with a null argument is filled by its own Deserialize.
 * ObjIds must be set before Serialize is called.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetObjectGuidsMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public LongArray ObjIds;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            ObjIds.Serialize(writer);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ObjIds = new LongArray(null);
            ObjIds.Deserialize(reader);
        }
    }
}
