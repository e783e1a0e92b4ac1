/*
 * Writes a version byte, a repository id and one marker's info to a stream, then reads them back
 * in the same order. Serialize and Deserialize must change together.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CheckMarkerExistsMessage : INetworkMessage
    {
        /// <summary>
        /// Defaults to 1 because Deserialize accepts only version 1, so a fresh instance
        /// round-trips without setting it.
        /// </summary>
        public byte Version = 1;

        public RepId RepId;
        public MarkerInfo MarkerInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            ObjectSerialization.SerializeSingleMarkerInfo(MarkerInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // Any byte other than 1 throws before the repository id is read.
            Version = MethodVersion.DeserializeCheckVersionOne(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            MarkerInfo = ObjectSerialization.DeserializeSingleMarkerInfo(reader);
        }
    }
}
