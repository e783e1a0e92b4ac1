/*
 * Carries an array of HistoryBase entries as a network message: a version byte followed by the
 * array, both written and read through shared serializers.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class HistoryBaseArrayResponseMessage : INetworkMessage
    {
        public byte Version;
        public Codice.CM.Common.HistoryBase[] History;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ItemHandlerMessagesSerialization.History.SerializeHistoryBaseArray(History, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // Reading must mirror Serialize: the version byte first, then the array.
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            History = ItemHandlerMessagesSerialization.History.DeserializeHistoryBaseArray(reader);
        }
    }
}
