/*
 * Carries a repository id and a 32-bit Size after the version byte, and Deserialize reads them
 * back in that order.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;
using Codice.CM.Common.Tree;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetNewRepositoryIdsMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        /// <summary>
        /// Written with WriteInt32 as it is, so a negative value is sent unchanged; this class
        /// makes no range check.
        /// </summary>
        public int Size;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt32(Size);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Size = reader.ReadInt32();
        }
    }
}
