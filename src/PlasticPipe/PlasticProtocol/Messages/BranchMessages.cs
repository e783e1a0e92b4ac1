/*
 * Defines branch request messages: create a branch from a BranchInfo, create one with an added UTC
 * tick count, check whether a branch exists, and delete a branch by repository and branch id. Each
 * writes a version byte first, then its fields in the order Deserialize reads them.
 * CheckBranchExistsMessage alone starts at version 1 and reads its version through the version-one
 * helper.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CreateBranchMessage : INetworkMessage
    {
        public byte Version;
        public BranchInfo BranchInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            ObjectSerialization.SerializeSingleBranchInfo(BranchInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            BranchInfo = ObjectSerialization.DeserializeSingleBranchInfo(reader);
        }
    }

    public class CreateBranchWithUtcTimeTicksMessage : INetworkMessage
    {
        public byte Version;
        public BranchInfo BranchInfo;
        public ulong UtcTimeTicks;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            ObjectSerialization.SerializeSingleBranchInfo(BranchInfo, writer);
            // The ticks go out as an unsigned 64-bit value after the branch info, and Deserialize
            // reads them from that same position.
            writer.WriteUInt64(UtcTimeTicks);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            BranchInfo = ObjectSerialization.DeserializeSingleBranchInfo(reader);
            UtcTimeTicks = reader.ReadUInt64();
        }
    }

    public class CheckBranchExistsMessage : INetworkMessage
    {
        /// <summary>
        /// Defaults to 1, and Deserialize uses DeserializeCheckVersionOne rather than the
        /// version-zero helper used elsewhere; the default and the helper must change together.
        /// </summary>
        public byte Version = 1;
        public BranchInfo BranchInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            ObjectSerialization.SerializeSingleBranchInfo(BranchInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionOne(reader);

            BranchInfo = ObjectSerialization.DeserializeSingleBranchInfo(reader);
        }
    }

    public class DeleteBranchMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        /// <summary>
        /// BranchId is written after RepId, so the reader takes the repository id first.
        /// </summary>
        public long BranchId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(BranchId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            BranchId = reader.ReadInt64();
        }
    }
}
