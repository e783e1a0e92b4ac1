/*
 * Carries a repository id and a time value in ticks after the version byte. UtcTimeTicks is an
 * unsigned 64-bit value written with WriteUInt64 and read with ReadUInt64, and the two fields are
 * read back in the order they were written.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;
using Codice.CM.Common.Tree;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ResetRepositoryDateIfEmptyMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public UInt64 UtcTimeTicks;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteUInt64(UtcTimeTicks);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            UtcTimeTicks = reader.ReadUInt64();
        }
    }
}
