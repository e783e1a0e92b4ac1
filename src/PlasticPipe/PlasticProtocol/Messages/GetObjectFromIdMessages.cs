using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Asks for the object with the given id in a repository: the repository id, then the object
    /// id as Int64.
    /// </summary>
    public class GetObjectFromIdMessage : INetworkMessage
    {
        public byte Version;

        public RepId RepId;
        public long ObjId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(ObjId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ObjId = reader.ReadInt64();
        }
    }

    /// <summary>
    /// Carries an object of any repository type, written with its type tag so that it comes back
    /// as the same type (a branch, a changeset, a label...).
    /// </summary>
    public class ObjectInRepInfoResponseMessage : INetworkMessage
    {
        public byte Version;

        public ObjectInRepInfo ObjInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SecurityHandlerMessagesSerialization.SerializeObjectInfo(ObjInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            ObjInfo = (ObjectInRepInfo)SecurityHandlerMessagesSerialization.DeserializeObjectInfo(reader);
        }
    }
}
