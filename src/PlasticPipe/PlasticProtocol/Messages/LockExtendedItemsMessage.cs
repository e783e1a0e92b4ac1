/*
 * Sends a repository id and an extended lock source whose layout depends on the version. The
 * version byte is written first and then passed into both the serializer and the deserializer of
 * the lock source.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class LockExtendedItemsMessage : INetworkMessage
    {
        public byte Version = 2;
        public RepId RepId;
        public ExtendedLockRepSource LockSource;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            ItemHandlerMessagesSerialization.Lock.SerializeExtendedLockRepSource(LockSource, Version, writer);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            // The version has to be read before LockSource because it is handed to the lock source
            // deserializer. The helper is given 1 and 2 as its bounds.
            Version = MethodVersion.DeserializedCheckVersion(reader, 1, 2);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            LockSource = ItemHandlerMessagesSerialization.Lock.DeserializeExtendedLockRepSource(reader, Version);
        }
    }
}
