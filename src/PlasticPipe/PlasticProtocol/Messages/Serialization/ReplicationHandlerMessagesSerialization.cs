/*
 * Converts pending changesets and replication status to and from the protocol's binary stream,
 * with no length prefixes or field tags, so each Deserialize method must read exactly the fields
 * its Serialize method wrote, in the same order. Adding, dropping or moving a field on one side
 * shifts every later read on the other. Nullable objects and arrays carry a leading bool flag,
 * while message lists and their arguments use a count of -1 for null. Changeset and branch arrays
 * are written by ObjectSerialization and the error by ExceptionSerialization, so those parts of
 * the layout are fixed there.
 */
using System.Collections;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization.ReplicationHandlerMessagesSerialization
{
    /// <summary>
    /// Layout: a presence flag, then the incoming and the outgoing changesets, each as a presence
    /// flag and a changeset array with its owner table.
    /// </summary>
    public static class PendingChangesetsSerializer
    {
        /// <summary>
        /// A null value writes only the false flag and nothing else, and Deserialize returns null
        /// after reading that flag.
        /// </summary>
        public static void Serialize(PendingChangesets pending, PlasticBinaryWriter writer)
        {
            writer.WriteBool(pending != null);

            if (pending == null)
                return;

            // Each side gets its own flag, so either one can be null alone. For example, a null
            // Incoming and two outgoing changesets write true, false, true and then the array.
            SerializeChangesets(pending.Incoming, writer);
            SerializeChangesets(pending.Outgoing, writer);
        }

        public static PendingChangesets Deserialize(PlasticBinaryReader reader)
        {
            if (!reader.ReadBoolean())
                return null;

            // Incoming is read before Outgoing because that is the order Serialize wrote them in.
            PendingChangesets result = new PendingChangesets();
            result.Incoming = DeserializeChangesets(reader);
            result.Outgoing = DeserializeChangesets(reader);
            return result;
        }

        /// <summary>
        /// A null array writes only false. An empty array writes true and then whatever
        /// ObjectSerialization writes for no items, so null and empty stay distinct after the round
        /// trip.
        /// </summary>
        static void SerializeChangesets(ChangesetInfo[] csets, PlasticBinaryWriter writer)
        {
            writer.WriteBool(csets != null);

            if (csets != null)
                ObjectSerialization.SerializeChangesetInfoArray(csets, writer);
        }

        static ChangesetInfo[] DeserializeChangesets(PlasticBinaryReader reader)
        {
            if (!reader.ReadBoolean())
                return null;

            return ObjectSerialization.DeserializeChangesetInfoArray(reader);
        }
    }

    /// <summary>
    /// Layout: a presence flag, the status, the progress, the error (through
    /// ExceptionSerialization) and the replicated data info: a presence flag, its counters, the
    /// created branches (a presence flag and a branch array) and the messages (key and arguments,
    /// with a count of -1 for null).
    /// </summary>
    public static class ReplicationStatusSerializer
    {
        public static void SerializeReplicationStatus(ReplicationStatus status, PlasticBinaryWriter writer)
        {
            writer.WriteBool(status != null);

            if (status == null)
                return;

            // The enum travels as its numeric value, so renumbering EnumReplicationStatus members
            // changes what the other side reads.
            writer.WriteInt32((int)status.Status);
            writer.WriteInt64(status.Progress);
            // A null error goes as the Null kind byte and comes back null. An exception that is
            // not a plastic exception is sent only as its type name and message, so its other data
            // does not reach the receiver.
            ExceptionSerialization.SerializeException(status.ErrorException, writer);
            SerializeInfo(status.Info, writer);
        }

        public static ReplicationStatus DeserializeReplicationStatus(PlasticBinaryReader reader)
        {
            if (!reader.ReadBoolean())
                return null;

            ReplicationStatus result = new ReplicationStatus();
            result.Status = (EnumReplicationStatus)reader.ReadInt32();
            result.Progress = reader.ReadInt64();
            result.ErrorException = ExceptionSerialization.DeserializeException(reader);
            result.Info = DeserializeInfo(reader);
            return result;
        }

        static void SerializeInfo(ReplicatedDataInfo info, PlasticBinaryWriter writer)
        {
            writer.WriteBool(info != null);

            if (info == null)
                return;

            // These fourteen counters have no tags, so DeserializeInfo must read them in this
            // exact order.
            writer.WriteInt64(info.CreatedRevs);
            writer.WriteInt64(info.CreatedLinkReals);
            writer.WriteInt64(info.CreatedMoveReals);
            writer.WriteInt64(info.CreatedLinks);
            writer.WriteInt64(info.CreatedRevisionMerges);
            writer.WriteInt64(info.CreatedItems);
            writer.WriteInt64(info.CreatedLabels);
            writer.WriteInt64(info.CreatedLabelReals);
            writer.WriteInt64(info.CreatedChangesets);
            writer.WriteInt64(info.CreatedAttributes);
            writer.WriteInt64(info.CreatedAttributeReals);
            writer.WriteInt64(info.CreatedReviewComments);
            writer.WriteInt64(info.CreatedReviews);
            writer.WriteInt64(info.CreatedACLs);

            SerializeBranches(info.CreatedBranches, writer);
            SerializeMessages(info.Messages, writer);
        }

        static ReplicatedDataInfo DeserializeInfo(PlasticBinaryReader reader)
        {
            if (!reader.ReadBoolean())
                return null;

            ReplicatedDataInfo result = new ReplicatedDataInfo();
            result.CreatedRevs = reader.ReadInt64();
            result.CreatedLinkReals = reader.ReadInt64();
            result.CreatedMoveReals = reader.ReadInt64();
            result.CreatedLinks = reader.ReadInt64();
            result.CreatedRevisionMerges = reader.ReadInt64();
            result.CreatedItems = reader.ReadInt64();
            result.CreatedLabels = reader.ReadInt64();
            result.CreatedLabelReals = reader.ReadInt64();
            result.CreatedChangesets = reader.ReadInt64();
            result.CreatedAttributes = reader.ReadInt64();
            result.CreatedAttributeReals = reader.ReadInt64();
            result.CreatedReviewComments = reader.ReadInt64();
            result.CreatedReviews = reader.ReadInt64();
            result.CreatedACLs = reader.ReadInt64();

            result.CreatedBranches = DeserializeBranches(reader);
            result.Messages = DeserializeMessages(reader);
            return result;
        }

        /// <summary>
        /// The untyped list is copied into a BranchInfo array for ObjectSerialization. CopyTo
        /// throws if any element is not a BranchInfo.
        /// </summary>
        static void SerializeBranches(IList branches, PlasticBinaryWriter writer)
        {
            writer.WriteBool(branches != null);

            if (branches == null)
                return;

            BranchInfo[] branchInfos = new BranchInfo[branches.Count];
            branches.CopyTo(branchInfos, 0);

            ObjectSerialization.SerializeBranchInfoArray(branchInfos, writer, true);
        }

        static IList DeserializeBranches(PlasticBinaryReader reader)
        {
            if (!reader.ReadBoolean())
                return null;

            // The branches always come back as an ArrayList, whatever list type the sender used.
            return new ArrayList(ObjectSerialization.DeserializeBranchInfoArray(reader));
        }

        /// <summary>
        /// Here the count itself marks null instead of a flag. For example, one message with key
        /// "k" and null arguments writes 1, "k", -1, while an empty list writes only 0 and comes
        /// back as an empty ArrayList.
        /// </summary>
        static void SerializeMessages(IList messages, PlasticBinaryWriter writer)
        {
            if (messages == null)
            {
                writer.WriteInt32(NULL_LIST);
                return;
            }

            writer.WriteInt32(messages.Count);

            // The foreach casts each element to PlasticMessage, so an element of any other type
            // throws.
            foreach (PlasticMessage message in messages)
            {
                writer.WriteString(message.GetKey());

                string[] args = message.GetMsgArgs();
                writer.WriteInt32(args == null ? NULL_LIST : args.Length);

                if (args == null)
                    continue;

                foreach (string arg in args)
                    writer.WriteString(arg);
            }
        }

        static IList DeserializeMessages(PlasticBinaryReader reader)
        {
            int count = reader.ReadInt32();

            if (count == NULL_LIST)
                return null;

            ArrayList result = new ArrayList(count);

            for (int i = 0; i < count; i++)
            {
                string key = reader.ReadString();

                int argCount = reader.ReadInt32();
                // A count of -1 leaves args null, and the loop below then never runs because j <
                // -1 is false, so the null array is never indexed.
                string[] args = argCount == NULL_LIST ? null : new string[argCount];

                for (int j = 0; j < argCount; j++)
                    args[j] = reader.ReadString();

                // Arguments sent as null come back null and an empty array comes back empty, so
                // the message sees the same shape the sender had.
                result.Add(new PlasticMessage(key, args));
            }

            return result;
        }

        const int NULL_LIST = -1;
    }
}
