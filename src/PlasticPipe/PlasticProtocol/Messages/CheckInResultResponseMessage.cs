/*
 * Wraps one check-in result for transport as a version byte followed by the result. The result is
 * written and read by the shared check-in serializer, so the byte layout of the result itself is
 * defined there and both methods must stay in step with it.
 */
using System;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CheckInResultResponseMessage : INetworkMessage
    {
        public byte Version;
        public CheckInResult CheckInResult;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            ItemHandlerMessagesSerialization.Checkin.SerializeCheckInResult(CheckInResult, writer);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            CheckInResult = ItemHandlerMessagesSerialization.Checkin.DeserializeCheckInResult(reader);
        }
    }
}
