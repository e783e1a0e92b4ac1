/*
 * Carries a request that names a trigger by type, event subtype and position, written to and read
 * back from a Plastic binary stream. A version byte goes first, and it decides how the trigger
 * type integer is encoded. Serialize and Deserialize must keep the same field order: version,
 * type, subtype, position.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetTriggerMessage : INetworkMessage
    {
        /// <summary>
        /// Set by the caller before Serialize; after Deserialize it holds the byte read back, which
        /// picks how TriggerType was decoded.
        /// </summary>
        public byte Version;

        public EnumTriggerType TriggerType;
        public EnumTriggerEventType TriggerSubtype;
        public int Position;

        /// <summary>
        /// Serialize the supported Version of the message in byte.
        /// </summary>
        /// <param name="writer">Writer that contains the serialized message.</param>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // Only version 0 passes the type through ConvertFrom5_4_To_5_0; any other version
            // writes the enum's integer value unchanged.
            if (Version == 0)
            {
                writer.WriteInt32(
                    TriggerHandlerMessagesSerialization.
                    TriggerTypeConverter.ConvertFrom5_4_To_5_0(TriggerType));
            }
            else
            {
                writer.WriteInt32((int)TriggerType);
            }

            // Subtype and position are written after the type in this fixed order, matching the
            // reads in Deserialize.
            writer.WriteInt32((int)TriggerSubtype);
            writer.WriteInt32(Position);
        }

        /// <summary>
        /// Deserialize the message in byte.
        /// </summary>
        /// <param name="writer">Reader that contains the serialized message.</param>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);

            // The raw integer is read once before the version check, so both branches decode the
            // same value.
            int triggerType = reader.ReadInt32();
            if (Version == 0)
            {
                TriggerType = TriggerHandlerMessagesSerialization.
                    TriggerTypeConverter.ConvertFrom5_0_To_5_4(triggerType);
            }
            else
            {
                TriggerType = (EnumTriggerType)triggerType;
            }

            TriggerSubtype = (EnumTriggerEventType)reader.ReadInt32();
            Position = reader.ReadInt32();
        }
    }
}
