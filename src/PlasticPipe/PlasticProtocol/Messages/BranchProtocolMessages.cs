/*
 * Request messages for branch operations on a repository, each with a matching Serialize and
 * Deserialize pair. Every message writes a version byte first, then the RepId, then its own
 * fields, and Deserialize reads them back in exactly that order. A field added, removed or
 * reordered on one side must change on the other as well. GetBranchInfosMessage and
 * GetBranchHistoryMessage start Version at 1 and read it through the version-one helper. The other
 * messages leave Version at its default of 0 and read it through the version-zero helper.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Carries a branch id and the name it should take; the fields go on the wire as Version,
    /// RepId, BranchId, NewName.
    /// </summary>
    public class RenameBranchMessage : INetworkMessage
    {
        /// <summary>
        /// Left at its default of 0, which is the version Deserialize reads back through
        /// DeserializeCheckVersionZero.
        /// </summary>
        public byte Version;
        public RepId RepId;
        public long BranchId;
        public string NewName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            // The version byte must come before the RepId, since every Deserialize in this file
            // reads it first.
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(BranchId);
            // NewName goes last, so Deserialize must read the string only after the 64-bit branch
            // id.
            writer.WriteString(NewName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            BranchId = reader.ReadInt64();
            NewName = reader.ReadString();
        }
    }

    /// <summary>
    /// Identifies the branch by GUID instead of numeric id. The GUID goes through
    /// SerializedObjectManager, so both ends share its byte layout.
    /// </summary>
    public class GetBranchInfoByGuidMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public System.Guid GUID;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            SerializedObjectManager.SerializeGUID(GUID, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            GUID = SerializedObjectManager.DeserializeGUID(reader);
        }
    }

    public class GetBranchInfoByIdMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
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

    /// <summary>
    /// Asks for several branches at once by sending the ids as a count-prefixed list.
    /// </summary>
    public class GetBranchInfosMessage : INetworkMessage
    {
        public RepId RepId;
        public List<long> BranchIds;
        /// <summary>
        /// Starts at 1 because Deserialize reads the version with DeserializeCheckVersionOne, so
        /// both sides must keep this value in step.
        /// </summary>
        public byte Version = 1; // V1 

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // A null list and an empty list both go out as a count of 0, so the receiver cannot
            // tell them apart. For example, BranchIds set to null writes the four bytes of Int32 0
            // and nothing after them.
            if (BranchIds == null || BranchIds.Count == 0)
            {
                writer.WriteInt32(0);
                return;
            }
            // The count comes before the ids so Deserialize knows how many Int64 values to read.
            // Three ids write 4 + 3 × 8 = 28 bytes after the RepId.
            writer.WriteInt32(BranchIds.Count);

            for (int i = 0; i < BranchIds.Count; i++)
                writer.WriteInt64(BranchIds[i]);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionOne(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            // A zero or negative count never enters the loop, so BranchIds comes out empty rather
            // than null.
            int lenght = reader.ReadInt32();
            // Always a fresh list that replaces whatever BranchIds held, so a null list sent by
            // Serialize arrives as an empty one.
            BranchIds = new List<long>();
            for (int i = 0; i < lenght; i++)
                BranchIds.Add(reader.ReadInt64());
        }
    }

    public class GetBranchInfoByNameMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public string BranchName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(BranchName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            BranchName = reader.ReadString();
        }
    }

    public class GetBranchListMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
        }
    }

    /// <summary>
    /// The second version-1 message in this file; the branch id follows the RepId.
    /// </summary>
    public class GetBranchHistoryMessage : INetworkMessage
    {
        public RepId RepId;
        public long BranchId;
        /// <summary>
        /// Must stay in step with DeserializeCheckVersionOne in Deserialize.
        /// </summary>
        public byte Version = 1; // V1 

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(BranchId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionOne(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            BranchId = reader.ReadInt64();
        }
    }

    public class GetMainBranchMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
        }
    }

    /// <summary>
    /// Moves a branch head to a changeset. BranchId is written before ChangesetId and read back in
    /// the same order. Both fields are Int64, so swapping the order on one side would silently
    /// exchange the two values.
    /// </summary>
    public class UpdateBranchHeadMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public long BranchId;
        public long ChangesetId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(BranchId);
            writer.WriteInt64(ChangesetId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            BranchId = reader.ReadInt64();
            ChangesetId = reader.ReadInt64();
        }
    }

    public class IsBranchEmptyMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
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
