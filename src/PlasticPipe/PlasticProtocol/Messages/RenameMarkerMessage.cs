using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Writes a version byte, a repository id, a 64-bit marker id and a new name string, then reads
    /// them back in the same order. Only version 0 is accepted.
    /// </summary>
    public class RenameMarkerMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public long MarkerId;
        public string NewName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(MarkerId);
            // The name is written last, after the fixed-size marker id, and is read back last.
            writer.WriteString(NewName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            MarkerId = reader.ReadInt64();
            NewName = reader.ReadString();
        }
    }
}
