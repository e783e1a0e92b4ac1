/*
 * Response payloads that return objects, lists and results: item and changeset info, merge and
 * merge-to results, annotate nodes, tree and selector content, diffs, merge links, GUIDs, lock
 * rules, revision merges, new repository ids and branch explorer data. Each message writes a
 * version byte first and then its body, and its Deserialize must read the same fields in the same
 * order. Some bodies are handed to shared serializers or to the object's own Serialize method,
 * while others are written inline as a count followed by fixed-order fields. Branch explorer
 * changesets share a string table so that repeated SeidData values are sent once.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Version byte, then a single ItemInfo through ObjectSerialization.
    /// </summary>
    public class ItemInfoResponseMessage : INetworkMessage
    {
        public byte Version;
        public Codice.CM.Common.ItemInfo ItemInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ObjectSerialization.SerializeSingleItemInfo(ItemInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            ItemInfo = ObjectSerialization.DeserializeSingleItemInfo(reader);
        }
    }

    /// <summary>
    /// A single changeset info, handed to ObjectSerialization after the version byte.
    /// </summary>
    public class ChangesetInfoResponseMessage : INetworkMessage
    {
        public byte Version;
        public Codice.CM.Common.ChangesetInfo CsetInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ObjectSerialization.SerializeSingleChangesetInfo(CsetInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            CsetInfo = ObjectSerialization.DeserializeSingleChangesetInfo(reader);
        }
    }

    /// <summary>
    /// The list is copied to an array for the shared array serializer and wrapped into a new List
    /// on read; a null list throws in Serialize.
    /// </summary>
    public class ChangesetInfoListResponseMessage : INetworkMessage
    {
        public byte Version;
        public List<ChangesetInfo> ChangesetsInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ObjectSerialization.SerializeChangesetInfoArray(ChangesetsInfo.ToArray(), writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            ChangesetsInfo = new List<ChangesetInfo>(
                ObjectSerialization.DeserializeChangesetInfoArray(reader));
        }
    }

    /// <summary>
    /// Version defaults to 1, which makes Serialize include repository metadata; Deserialize reads
    /// the version through DeserializeCheckVersionZeroOrOne and overwrites this default.
    /// </summary>
    public class MergeResultResponseMessage : INetworkMessage
    {
        public byte Version = 1;

        public Codice.CM.Common.MergeResult MergeResult;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // Only Version 1 sets the flag, so Version 0 serializes the result with hasRepMetadata
            // false; DeserializeMergeResult is called without the version, so the reader does not
            // receive this flag.
            bool hasRepMetadata = Version == 1;
            ItemHandlerMessagesSerialization.Merge.SerializeMergeResult(MergeResult,
                writer, hasRepMetadata);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            MergeResult = ItemHandlerMessagesSerialization.Merge.DeserializeMergeResult(reader);
        }
    }

    /// <summary>
    /// Mirrors MergeResultResponseMessage for MergeToResult, with the same default of Version 1.
    /// </summary>
    public class MergeToResultResponseMessage : INetworkMessage
    {
        public byte Version = 1;

        public Codice.CM.Common.MergeToResult MergeToResult;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // As in MergeResultResponseMessage, any Version other than 1 clears the repository
            // metadata flag.
            bool hasRepMetadata = Version == 1;
            ItemHandlerMessagesSerialization.Merge.SerializeMergeToResult(MergeToResult,
                writer, hasRepMetadata);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            MergeToResult = ItemHandlerMessagesSerialization.Merge.DeserializeMergeToResult(reader);
        }
    }

    /// <summary>
    /// A single annotate node, written and read by the shared annotate serializer.
    /// </summary>
    public class AnnotateNodeResponseMessage : INetworkMessage
    {
        public byte Version;

        public Codice.CM.Common.AnnotateNode Node;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ItemHandlerMessagesSerialization.Annotate.SerializeAnnotateNode(Node, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            Node = ItemHandlerMessagesSerialization.Annotate.DeserializeAnnotateNode(reader);
        }
    }

    /// <summary>
    /// The tree node writes itself; on read a new SerializedTreeNode is created and fills itself
    /// from the stream.
    /// </summary>
    public class SerializedTreeNodeResponseMessage : INetworkMessage
    {
        public byte Version;

        public SerializedTreeNode TreeNode;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            TreeNode.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            // The node is built with RepId.Invalid and a null second argument, and only its
            // Deserialize call gives it content; TreeNode must not be null when Serialize runs.
            TreeNode = new SerializedTreeNode(RepId.Invalid, null);
            TreeNode.Deserialize(reader);
        }
    }

    public class SerializedSelectorContentResponseMessage : INetworkMessage
    {
        public byte Version;

        public SerializedSelectorContent SelectorContent;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // A presence flag lets a null SelectorContent be sent: true means content follows,
            // false means the body ends here.
            writer.WriteBool(SelectorContent != null);
            if (SelectorContent == null)
                return;

            SelectorContent.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            // When the flag is false, SelectorContent keeps whatever value it already had, which
            // is null on a newly constructed message.
            if (!reader.ReadBoolean())
                return;

            SelectorContent = new SerializedSelectorContent(RepId.Invalid, null);
            SelectorContent.Deserialize(reader);
        }
    }

    /// <summary>
    /// DiffResult must be non-null; its two parts are sent back to back with no presence flag, so
    /// both must always be written.
    /// </summary>
    public class DiffResultResponseMessage : INetworkMessage
    {
        public byte Version;

        public DiffResult DiffResult;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // Null parts are replaced with empty ones on the caller's own DiffResult, so Serialize
            // changes the object it sends and the reader always finds both sections.
            if (DiffResult.Diffs == null)
                DiffResult.Diffs = new DifferenceArray();

            DiffResult.Diffs.Serialize(writer);

            if (DiffResult.MergeChanges == null)
                DiffResult.MergeChanges = new SerializedRevisionMerges(new RevisionMerge[0]);

            DiffResult.MergeChanges.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            // Deserialize always produces a DiffResult with both Diffs and MergeChanges set, even
            // when the sender had them null.
            DiffResult = new DiffResult();

            DiffResult.Diffs = new DifferenceArray();
            DiffResult.Diffs.Deserialize(reader);

            DiffResult.MergeChanges = new SerializedRevisionMerges(null);
            DiffResult.MergeChanges.Deserialize(reader);
        }
    }

    /// <summary>
    /// Each link is sent as just its SrcCsetId and DstCsetId after a 32-bit count, so two links
    /// become a count of 2 followed by four 64-bit ids.
    /// </summary>
    public class MergeLinkListResponseMessage : INetworkMessage
    {
        public byte Version;
        public IList<MergeLink> MergeLinks;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // The count tells Deserialize how many id pairs to read; MergeLinks must be non-null.
            writer.WriteInt32(MergeLinks.Count);
            for (int i = 0; i < MergeLinks.Count; i++)
            {
                writer.WriteInt64(MergeLinks[i].SrcCsetId);
                writer.WriteInt64(MergeLinks[i].DstCsetId);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            int count = reader.ReadInt32();
            List<MergeLink> links = new List<MergeLink>();
            for (int i = 0; i < count; i++)
            {
                MergeLink link = new MergeLink();
                link.SrcCsetId = reader.ReadInt64();
                link.DstCsetId = reader.ReadInt64();
                links.Add(link);
            }
            // MergeLinks becomes an array, so on the receiving side it is fixed-size and Add or
            // Remove through IList throws NotSupportedException.
            MergeLinks = links.ToArray();
        }
    }

    /// <summary>
    /// Count-prefixed GUID list; GUIDs must be non-null in Serialize, and an empty array is sent as
    /// a count of 0.
    /// </summary>
    public class GuidArrayResponseMessage : INetworkMessage
    {
        public byte Version;

        public Guid[] GUIDs;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteInt32(GUIDs.Length);
            for (int i = 0; i < GUIDs.Length; i++)
            {
                SerializedObjectManager.SerializeGUID(GUIDs[i], writer);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            int count = reader.ReadInt32();
            List<Guid> guids = new List<Guid>();
            for (int i = 0; i < count; i++)
            {
                guids.Add(SerializedObjectManager.DeserializeGUID(reader));
            }
            GUIDs = guids.ToArray();
        }
    }

    /// <summary>
    /// Version defaults to 1, and the presence flag is the reverse of the one in
    /// SerializedSelectorContentResponseMessage: true means no lock rule follows.
    /// </summary>
    public class LockRuleResponseMessage : INetworkMessage
    {
        public byte Version = 1;

        public Codice.CM.Common.LockRule LockRule;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // Writes true when LockRule is null and nothing after it; a rule with server and rules
            // strings writes false, the two strings and, only when Version is 0, a trailing true.
            writer.WriteBool(LockRule == null);
            if (LockRule == null)
                return;

            writer.WriteString(LockRule.LockServer);
            writer.WriteString(LockRule.Rules);

            if (Version == 0)
                writer.WriteBool(true);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // Reading uses DeserializeCheckVersionOne and then reads only the flag and the two
            // strings, with no read for the trailing value written for Version 0.
            Version = MethodVersion.DeserializeCheckVersionOne(reader);

            // A true flag leaves LockRule unset, which is null for a new message.
            if (reader.ReadBoolean())
                return;

            string lockServer = reader.ReadString();
            string rules = reader.ReadString();

            LockRule = new LockRule(lockServer, rules);
        }
    }

    public class SerializedRevisionMergesResponseMessage : INetworkMessage
    {
        public byte Version;

        public SerializedRevisionMerges RevisionMerges;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            RevisionMerges.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            // Created with a null argument and then filled from the stream, as the MergeChanges
            // part of DiffResultResponseMessage is.
            RevisionMerges = new SerializedRevisionMerges(null);
            RevisionMerges.Deserialize(reader);
        }
    }

    /// <summary>
    /// Ids are held in a non-generic IList; Serialize unboxes every element as long, so an element
    /// that is not a boxed long, such as a boxed int, throws InvalidCastException.
    /// </summary>
    public class NewRepositoryIdsResponseMessage : INetworkMessage
    {
        public byte Version;
        public IList NewRepositoryIds;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteInt32(NewRepositoryIds.Count);
            foreach (long id in NewRepositoryIds)
                writer.WriteInt64(id);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            int numIds = reader.ReadInt32();
            // The reader rebuilds the ids into an ArrayList of boxed longs, which passes the cast
            // in Serialize if the message is sent again.
            NewRepositoryIds = new ArrayList();
            for (int i = 0; i < numIds; i++)
            {
                NewRepositoryIds.Add(reader.ReadInt64());
            }
        }
    }

    /// <summary>
    /// Branch explorer data is sent as four count-prefixed sections in fixed order: branches,
    /// changesets, merge links, labels. BranchExplorerData and each of its four lists must be
    /// non-null.
    /// </summary>
    public class BranchExplorerDataResponseMessage : INetworkMessage
    {
        public byte Version;
        public Codice.CM.Common.BranchExplorerData BranchExplorerData;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // Section order here and in Deserialize must match, as the sections carry only counts
            // and no markers.
            SerializeBranches(writer, BranchExplorerData.Branches);
            SerializeChangesets(writer, BranchExplorerData.Changesets);
            SerializeMergeLinks(writer, BranchExplorerData.MergeLinks);
            SerializeLabels(writer, BranchExplorerData.Labels);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            BranchExplorerData = new Codice.CM.Common.BranchExplorerData();
            BranchExplorerData.Branches = DeserializeBranches(reader);
            BranchExplorerData.Changesets = DeserializeChangesets(reader);
            BranchExplorerData.MergeLinks = DeserializeMergeLinks(reader);
            BranchExplorerData.Labels = DeserializeLabels(reader);
        }

        static void SerializeBranches(
            PlasticBinaryWriter writer,
            List<Codice.CM.Common.BranchExplorerData.Branch> branches)
        {
            writer.WriteInt32(branches.Count);

            foreach (Codice.CM.Common.BranchExplorerData.Branch branch in branches)
            {
                writer.WriteInt64(branch.BrId);
                writer.WriteInt64(branch.GuidHigh);
                writer.WriteInt64(branch.GuidLow);
                writer.WriteString(branch.FullName);
                // Timestamps travel as DateTime.Ticks only; new DateTime(ticks) on read gives
                // DateTimeKind.Unspecified, so the Kind of the sent value is not kept.
                writer.WriteInt64(branch.TimeStamp.Ticks);
                writer.WriteInt64(branch.ParentBrId);
                writer.WriteInt64(branch.HeadCset);
            }
        }

        static List<Codice.CM.Common.BranchExplorerData.Branch> DeserializeBranches(
            PlasticBinaryReader reader)
        {
            int count = reader.ReadInt32();
            List<Codice.CM.Common.BranchExplorerData.Branch> result = new List<Codice.CM.Common.BranchExplorerData.Branch>();

            for (int i = 0; i < count; i++)
            {
                Codice.CM.Common.BranchExplorerData.Branch branch = new Codice.CM.Common.BranchExplorerData.Branch();
                branch.BrId = reader.ReadInt64();
                branch.GuidHigh = reader.ReadInt64();
                branch.GuidLow = reader.ReadInt64();
                branch.FullName = reader.ReadString();
                branch.TimeStamp = new DateTime(reader.ReadInt64());
                branch.ParentBrId = reader.ReadInt64();
                branch.HeadCset = reader.ReadInt64();
                result.Add(branch);
            }

            return result;
        }

        static void SerializeChangesets(
            PlasticBinaryWriter writer,
            List<Codice.CM.Common.BranchExplorerData.Changeset> changesets)
        {
            // Distinct non-empty SeidData strings are written once as a string table, and each
            // changeset then sends a 32-bit index into it instead of the string.
            List<string> seidDatas = GetSeidDatas(changesets);

            writer.WriteInt32(seidDatas.Count);
            foreach(string seidData in seidDatas)
            {
                writer.WriteString(seidData);
            }

            writer.WriteInt32(changesets.Count);

            foreach (Codice.CM.Common.BranchExplorerData.Changeset changeset in changesets)
            {
                writer.WriteInt64(changeset.CsetId);
                writer.WriteInt64(changeset.ObjectId);
                writer.WriteString(changeset.ReplicationSourceRepServer);
                writer.WriteString(changeset.ReplicationSourceRepName);
                writer.WriteInt64(changeset.GuidHigh);
                writer.WriteInt64(changeset.GuidLow);
                writer.WriteInt64(changeset.TimeStamp.Ticks);
                writer.WriteInt64(changeset.BrId);
                writer.WriteInt64(changeset.ParentCsetId);

                // IndexOf returns -1 for a null or empty SeidData because GetSeidDatas leaves
                // those out; with table [a, b], the values a, b, a, null send indexes 0, 1, 0, -1.
                // The lookup is a linear search per changeset.
                writer.WriteInt32(seidDatas.IndexOf(changeset.SeidData));
            }
        }

        private static List<Codice.CM.Common.BranchExplorerData.Changeset> DeserializeChangesets(
            PlasticBinaryReader reader)
        {
            // The string table must be read before any changeset, since the per-changeset indexes
            // refer into it.
            int seidCount = reader.ReadInt32();
            List<string> seidDatas = new List<string>();
            for (int i = 0; i < seidCount; i++)
            {
                seidDatas.Add(reader.ReadString());
            }

            int count = reader.ReadInt32();
            List<Codice.CM.Common.BranchExplorerData.Changeset> result = new List<Codice.CM.Common.BranchExplorerData.Changeset>();

            for (int i = 0; i < count; i++)
            {
                Codice.CM.Common.BranchExplorerData.Changeset changeset = new Codice.CM.Common.BranchExplorerData.Changeset();
                changeset.CsetId = reader.ReadInt64();
                changeset.ObjectId = reader.ReadInt64();
                changeset.ReplicationSourceRepServer = reader.ReadString();
                changeset.ReplicationSourceRepName = reader.ReadString();
                changeset.GuidHigh = reader.ReadInt64();
                changeset.GuidLow = reader.ReadInt64();
                changeset.TimeStamp = new DateTime(reader.ReadInt64());
                changeset.BrId = reader.ReadInt64();
                changeset.ParentCsetId = reader.ReadInt64();
                // Read as a signed int because -1 marks a changeset with no SeidData.
                int seidIndex = reader.ReadInt32();
                // An index of -1 leaves SeidData as whatever a new Changeset holds, so an empty
                // string sent by the writer does not arrive as an empty string.
                if (seidIndex != -1)
                {
                    changeset.SeidData = seidDatas[seidIndex];
                }
                result.Add(changeset);
            }

            return result;
        }

        /// <summary>
        /// Each merge link is sent as the GUID halves of the link itself, its source and its
        /// destination, plus its name; no numeric ids are written.
        /// </summary>
        static void SerializeMergeLinks(
            PlasticBinaryWriter writer,
            List<Codice.CM.Common.BranchExplorerData.MergeLink> mergeLinks)
        {
            writer.WriteInt32(mergeLinks.Count);

            foreach (Codice.CM.Common.BranchExplorerData.MergeLink mergeLink in mergeLinks)
            {
                writer.WriteInt64(mergeLink.GuidHigh);
                writer.WriteInt64(mergeLink.GuidLow);
                writer.WriteInt64(mergeLink.SourceGuidHigh);
                writer.WriteInt64(mergeLink.SourceGuidLow);
                writer.WriteInt64(mergeLink.DestinationGuidHigh);
                writer.WriteInt64(mergeLink.DestinationGuidLow);
                writer.WriteString(mergeLink.Name);
            }
        }

        private static List<Codice.CM.Common.BranchExplorerData.MergeLink> DeserializeMergeLinks(
            PlasticBinaryReader reader)
        {
            int count = reader.ReadInt32();
            List<Codice.CM.Common.BranchExplorerData.MergeLink> result = new List<Codice.CM.Common.BranchExplorerData.MergeLink>();

            for (int i = 0; i < count; i++)
            {
                Codice.CM.Common.BranchExplorerData.MergeLink mergeLink = new Codice.CM.Common.BranchExplorerData.MergeLink();
                mergeLink.GuidHigh = reader.ReadInt64();
                mergeLink.GuidLow = reader.ReadInt64();
                mergeLink.SourceGuidHigh = reader.ReadInt64();
                mergeLink.SourceGuidLow = reader.ReadInt64();
                mergeLink.DestinationGuidHigh = reader.ReadInt64();
                mergeLink.DestinationGuidLow = reader.ReadInt64();
                mergeLink.Name = reader.ReadString();
                result.Add(mergeLink);
            }

            return result;
        }

        /// <summary>
        /// Label layout: id, name, branch id, GUID halves, changeset id; DeserializeLabels reads in
        /// this exact order.
        /// </summary>
        static void SerializeLabels(
            PlasticBinaryWriter writer,
            List<Codice.CM.Common.BranchExplorerData.Label> labels)
        {
            writer.WriteInt32(labels.Count);

            foreach (Codice.CM.Common.BranchExplorerData.Label label in labels)
            {
                writer.WriteInt64(label.LabelId);
                writer.WriteString(label.Name);
                writer.WriteInt64(label.BrId);
                writer.WriteInt64(label.GuidHigh);
                writer.WriteInt64(label.GuidLow);
                writer.WriteInt64(label.CsetId);
            }
        }

        private static List<Codice.CM.Common.BranchExplorerData.Label> DeserializeLabels(
            PlasticBinaryReader reader)
        {
            int count = reader.ReadInt32();
            List<Codice.CM.Common.BranchExplorerData.Label> result = new List<Codice.CM.Common.BranchExplorerData.Label>();

            for (int i = 0; i < count; i++)
            {
                Codice.CM.Common.BranchExplorerData.Label label = new Codice.CM.Common.BranchExplorerData.Label();
                label.LabelId = reader.ReadInt64();
                label.Name = reader.ReadString();
                label.BrId = reader.ReadInt64();
                label.GuidHigh = reader.ReadInt64();
                label.GuidLow = reader.ReadInt64();
                label.CsetId = reader.ReadInt64();
                result.Add(label);
            }

            return result;
        }

        /// <summary>
        /// The dictionary serves as a set with null values to drop duplicates; the table order is
        /// that of the returned Keys, and because indexes are taken from this same list, that order
        /// never has to be rebuilt on the reading side.
        /// </summary>
        static List<string> GetSeidDatas(
            List<Codice.CM.Common.BranchExplorerData.Changeset> changesets)
        {
            Dictionary<string, object> seidDatas = new Dictionary<string, object>();

            foreach(Codice.CM.Common.BranchExplorerData.Changeset cset in changesets)
            {
                if (string.IsNullOrEmpty(cset.SeidData))
                    continue;

                if (seidDatas.ContainsKey(cset.SeidData))
                    continue;

                seidDatas.Add(cset.SeidData, null);
            }

            return new List<string>(seidDatas.Keys);
        }
    }

    /// <summary>
    /// Count-prefixed string list helper for cloaked rules; the list must be non-null, and an empty
    /// list is sent as a count of 0 and read back as an empty list.
    /// </summary>
    internal static class CloakedRulesSerializer
    {
        internal static void SerializeCloakedRules(
            List<string> cloakedRules,
            PlasticBinaryWriter writer)
        {
            writer.WriteInt32(cloakedRules.Count);

            foreach (string item in cloakedRules)
            {
                writer.WriteString(item);
            }
        }

        internal static List<string> DeserializeCloakedRules(PlasticBinaryReader reader)
        {
            // A count of zero or below skips the loop and yields an empty list.
            int count = reader.ReadInt32();
            List<string> result = new List<string>();

            for (int i = 0; i < count; i++)
            {
                result.Add(reader.ReadString());
            }

            return result;
        }
    }
}
