/*
 * An older lock request that carries a repository id and a plain lock source after the version
 * byte, read back in the same order. Unlike the extended form, it does not pass the version to the
 * lock source serializer.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Any use of this class draws a compiler warning that points to LockExtendedItems.
    /// </summary>
    [Obsolete("LockItems call is deprected. Please use LockExtendedItems instead.")]
    public class LockItemsMessage : INetworkMessage
    {
        public byte Version = 1;
        public RepId RepId;
        public LockRepSource LockSource;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            ItemHandlerMessagesSerialization.Lock.SerializeLockRepSource(LockSource, writer);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionOne(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            LockSource = ItemHandlerMessagesSerialization.Lock.DeserializeLockRepSource(reader);
        }
    }
}
