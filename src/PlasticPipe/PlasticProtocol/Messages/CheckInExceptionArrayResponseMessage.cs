/*
 * Sends an optional array of check-in exceptions. After the version byte it writes a null marker
 * and, only when the array exists, a 32-bit count followed by each element through the shared
 * check-in serializer. Deserialize mirrors this and builds the array from a list.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;
using Codice.CM.Common.Tree;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CheckInExceptionArrayResponseMessage : INetworkMessage
    {
        public byte Version;
        public CheckinException[] CheckInExceptionArray;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // The flag is true when the array is null, which is the opposite sense of the presence
            // flags used in other messages. An empty array writes false and then a count of 0, and
            // it reads back as an empty array, not as null.
            writer.WriteBool(CheckInExceptionArray == null);

            if (CheckInExceptionArray == null)
                return;

            writer.WriteInt32(CheckInExceptionArray.Length);
            for (int i = 0; i < CheckInExceptionArray.Length; ++i)
            {
                ItemHandlerMessagesSerialization.Checkin.SerializeCheckInException(CheckInExceptionArray[i], writer);
            }
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            bool isNull = reader.ReadBoolean();

            if (isNull)
                return;

            int checkInExceptionArrayLength = reader.ReadInt32();
            List<CheckinException> checkInExceptions = new List<CheckinException>();
            for (int i = 0; i < checkInExceptionArrayLength; ++i)
            {
                checkInExceptions.Add(ItemHandlerMessagesSerialization.Checkin.DeserializeCheckInException(reader));
            }
            CheckInExceptionArray = checkInExceptions.ToArray();
        }
    }
}
