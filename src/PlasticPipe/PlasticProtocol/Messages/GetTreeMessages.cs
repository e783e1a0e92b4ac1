/*
 * Requests for changesets and changeset trees, selected by a branch, a changeset or a revision.
 * Three messages carry only a repository id and a branch id. The tree messages add CmPath and
 * TreeOptions, and the cloaked variants append the cloaked rules, a mount path and CloakedOptions
 * after those same fields. Every class writes a version byte first, and its Deserialize reads
 * fields in the exact write order, so a field added on one side must be added at the same position
 * on the other. Only the rev-spec variant defaults Version to 1 and reads it under the version-one
 * check.
 */
using System.Collections.Generic;

using Codice.CM.Common.Serialization;
using Codice.CM.Common;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetFirstChangesetOnBranchMessage : INetworkMessage
    {
        public byte Version;

        public Codice.CM.Common.RepId RepId;
        public long BranchId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            // The three branch messages in this file share this exact layout: version, repository
            // id, then a 64-bit branch id.
            writer.WriteInt64(BranchId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            BranchId = reader.ReadInt64();
        }
    }

    public class GetParentChangesetForBranchMessage : INetworkMessage
    {
        public byte Version;

        public Codice.CM.Common.RepId RepId;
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

    public class GetLastChangesetOnBranchMessage : INetworkMessage
    {
        public byte Version;

        public Codice.CM.Common.RepId RepId;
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

    public class GetChangesetTreeMessage : INetworkMessage
    {
        public byte Version;

        public RepId RepId;
        public long CsetNumber;
        public string CmPath;
        public TreeOptions TreeOptions;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            // Changeset number, CmPath and TreeOptions are written in this order, and Deserialize
            // reads them in the same order.
            writer.WriteInt64(CsetNumber);
            writer.WriteString(CmPath);
            // TreeOptions goes out as a single byte, so only the low byte of its value survives
            // the cast. The reader casts that byte straight back to the enum.
            writer.WriteByte((byte)TreeOptions);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            CsetNumber = reader.ReadInt64();
            CmPath = reader.ReadString();
            TreeOptions = (TreeOptions)reader.ReadByte();
        }
    }

    public class GetChangesetCloakedTreeMessage : INetworkMessage
    {
        public byte Version;

        public RepId RepId;
        public long CsetNumber;
        public string CmPath;
        public TreeOptions TreeOptions;
        public List<string> CloakedRules;
        public string MountPath;
        public CloakedOptions CloakedOptions;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            writer.WriteInt64(CsetNumber);
            writer.WriteString(CmPath);
            // Up to here the layout is the same as GetChangesetTreeMessage. The cloaked fields are
            // appended after TreeOptions.
            writer.WriteByte((byte)TreeOptions);

            // The rule list is encoded by CloakedRulesSerializer on both sides, and that helper
            // decides how a null or empty list travels.
            CloakedRulesSerializer.SerializeCloakedRules(CloakedRules, writer);
            writer.WriteString(MountPath);
            // CloakedOptions, like TreeOptions, is narrowed to one byte.
            writer.WriteByte((byte)CloakedOptions);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            CsetNumber = reader.ReadInt64();
            CmPath = reader.ReadString();
            TreeOptions = (TreeOptions)reader.ReadByte();
            CloakedRules = CloakedRulesSerializer.DeserializeCloakedRules(reader);
            MountPath = reader.ReadString();
            CloakedOptions = (CloakedOptions)reader.ReadByte();
        }
    }

    public class GetLastChangesetTreeOnBranchMessage : INetworkMessage
    {
        public byte Version;

        public RepId RepId;
        public long BranchId;
        public string CmPath;
        public TreeOptions TreeOptions;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            // Same shape as GetChangesetTreeMessage, with a branch id in place of the changeset
            // number.
            writer.WriteInt64(BranchId);
            writer.WriteString(CmPath);
            writer.WriteByte((byte)TreeOptions);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            BranchId = reader.ReadInt64();
            CmPath = reader.ReadString();
            TreeOptions = (TreeOptions)reader.ReadByte();
        }
    }

    public class GetLastChangesetCloakedTreeOnBranchMessage : INetworkMessage
    {
        public byte Version;

        public RepId RepId;
        public long BranchId;
        public string CmPath;
        public TreeOptions TreeOptions;
        public List<string> CloakedRules;
        public string MountPath;
        public CloakedOptions CloakedOptions;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            writer.WriteInt64(BranchId);
            writer.WriteString(CmPath);
            writer.WriteByte((byte)TreeOptions);
            // Matches GetChangesetCloakedTreeMessage field for field, with the branch id in place
            // of the changeset number.
            CloakedRulesSerializer.SerializeCloakedRules(CloakedRules, writer);
            writer.WriteString(MountPath);
            writer.WriteByte((byte)CloakedOptions);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            BranchId = reader.ReadInt64();
            CmPath = reader.ReadString();
            TreeOptions = (TreeOptions)reader.ReadByte();
            CloakedRules = CloakedRulesSerializer.DeserializeCloakedRules(reader);
            MountPath = reader.ReadString();
            CloakedOptions = (CloakedOptions)reader.ReadByte();
        }
    }

    public class GetChangesetTreeForRevisionMessage : INetworkMessage
    {
        public byte Version;

        public Codice.CM.Common.RepId RepId;
        public long RevId;
        public TreeOptions Options;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(RevId);
            // The field is named Options here, but it is encoded as one byte in the same way as
            // TreeOptions elsewhere.
            writer.WriteByte((byte)Options);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            RevId = reader.ReadInt64();
            Options = (TreeOptions)reader.ReadByte();
        }
    }

    public class GetChangesetTreeForRevisionByRevSpecMessage : INetworkMessage
    {
        /// <summary>
        /// Defaults to 1 because Deserialize accepts only version one for this message, unlike the
        /// other tree requests in this file.
        /// </summary>
        public byte Version = 1;

        public RepId RepId;

        public RevSpec RevSpec;
        public TreeOptions Options;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            // The RevSpec is encoded by ItemHandlerMessagesSerialization, the same helper
            // ResolveRevSpecMessage uses, so both messages share one rev-spec layout.
            ItemHandlerMessagesSerialization.SerializeRevSpec(RevSpec, writer);
            writer.WriteByte((byte)Options);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionOne(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            RevSpec = ItemHandlerMessagesSerialization.DeserializeRevSpec(reader);
            Options = (TreeOptions)reader.ReadByte();
        }
    }
}
