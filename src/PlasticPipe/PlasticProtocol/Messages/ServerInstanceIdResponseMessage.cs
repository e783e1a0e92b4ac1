/*
 * Returns the server's instance id, which may be absent. InstanceId is typed as object but must
 * hold a Guid whenever it is not null, because Serialize casts it. A presence flag precedes the
 * GUID, and when the flag is false Deserialize leaves InstanceId unchanged.
 */
using Codice.CM.Common;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ServerInstanceIdResponseMessage : INetworkMessage
    {
        public byte Version;

        public object InstanceId;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteBool(InstanceId != null);
            if (InstanceId != null)
            {
                Codice.CM.Common.Serialization.SerializedObjectManager.
                    SerializeGUID((System.Guid) InstanceId, writer);
            }
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            if (reader.ReadBoolean())
            {
                InstanceId = Codice.CM.Common.Serialization.SerializedObjectManager.
                    DeserializeGUID(reader);
            }
        }
    }
}
