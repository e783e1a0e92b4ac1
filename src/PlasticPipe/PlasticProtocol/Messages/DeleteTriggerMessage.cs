using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class DeleteTriggerMessage : INetworkMessage
    {
        public TriggerInfo Trigger;

        /// <summary>
        /// Starts at 1 when building a request. A received message keeps whatever version
        /// Deserialize read.
        /// </summary>
        public byte Version = 1;

        /// <summary>
        /// Serialize the supported Version of the message in byte.
        /// </summary>
        /// <param name="writer">Writer that contains the serialized message.</param>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // The Version == 0 flag picks the older TriggerInfo encoding. DeserializeTriggerInfo
            // must get the same flag for the same version.
            TriggerHandlerMessagesSerialization.SerializeTriggerInfo(
                Trigger, writer, Version == 0);
        }

        /// <summary>
        /// Deserialize the message in byte.
        /// </summary>
        /// <param name="writer">Reader that contains the serialized message.</param>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);

            Trigger = TriggerHandlerMessagesSerialization.DeserializeTriggerInfo(
                reader, Version == 0);
        }
    }
}
