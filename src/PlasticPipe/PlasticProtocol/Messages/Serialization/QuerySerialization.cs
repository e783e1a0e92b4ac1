/*
 * Encodes queries and their result sets to the binary stream and decodes them back. Each Serialize
 * method is paired with a Deserialize method that must read the same fields, flags and counts in
 * the same order. A query goes out as its repository list, object name, object type byte and a
 * recursive tree of conditions and predicates with tagged leaf values. A result goes out as an
 * object-type byte and a payload chosen by that type. Most array payloads write a count, then each
 * entry through a manager sharing one SEID table, then that table, which the reader uses to
 * resolve owners after every entry is read.
 */
using System;
using System.IO;
using System.Collections;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    /// <summary>
    /// Holds no mutable state. Each method works only on the reader or writer it is given and on
    /// the constant tags declared at the end of the class.
    /// </summary>
    public static class QuerySerialization
    {
        /// <summary>
        /// Layout is an int32 repository count, that many strings, the object name string, the
        /// object type as one byte, then the condition tree. A null Repositories list is written as
        /// count 0, and a null repository name or object name as an empty string, so the reader
        /// never sees null here. For example, Repositories {"a", null} writes 2, "a", "".
        /// </summary>
        public static void SerializeQuery(Query q, PlasticBinaryWriter writer)
        {
            int repositoriesCount = (q.Repositories == null) ? 0 : q.Repositories.Count;
            writer.WriteInt32(repositoriesCount);

            if (repositoriesCount > 0)
            {
                foreach (string rp in q.Repositories)
                {
                    // Writing an empty string keeps the entry count equal to the count already
                    // written, so the reader stays aligned.
                    writer.WriteString(rp == null ? String.Empty : rp);
                }
            }

            writer.WriteString(q.ObjectName == null ? String.Empty : q.ObjectName);
            // The cast keeps only the low byte of the enum value and DeserializeQuery casts that
            // byte back, so query object types must fit in 0..255 to survive the round trip.
            writer.WriteByte((byte)q.ObjectType);

            SerializeGenericCondition(q.Conditions, writer);
        }

        /// <summary>
        /// Reads the fields in the order SerializeQuery writes them. Repositories is always a new
        /// ArrayList, so a query sent with a null list arrives with an empty one. A null condition
        /// tree arrives as null Conditions.
        /// </summary>
        public static Query DeserializeQuery(PlasticBinaryReader reader)
        {
            int repCount = reader.ReadInt32();

            Query query = new Query();
            query.Repositories = new ArrayList();

            // A count of zero or below leaves the list empty and reads nothing more before the
            // object name.
            for(int i = 0; i < repCount; i++)
            {
                query.Repositories.Add(reader.ReadString());
            }

            query.ObjectName = reader.ReadString();
            query.ObjectType = (EnumQueryObjectType)reader.ReadByte();
            query.Conditions = DeserializeGenericCondition(reader);

            return query;
        }

        /// <summary>
        /// Writes a leading "is null" flag: true ends the node with nothing else written. Otherwise
        /// a kind byte follows: IS_CONDITION then a nested Condition, or IS_PREDICATE then a
        /// Predicate. Any node that is not a Condition is cast to Predicate, so another
        /// GenericCondition subtype would throw InvalidCastException here.
        /// </summary>
        private static void SerializeGenericCondition(GenericCondition cond, PlasticBinaryWriter writer)
        {
            if (cond == null)
            {
                writer.WriteBool(true);
                return;
            }

            writer.WriteBool(false);

            if (cond is Condition)
            {
                writer.WriteByte(IS_CONDITION);
                SerializeCondition((Condition)cond, writer);
                return;
            }

            writer.WriteByte(IS_PREDICATE);
            SerializePredicate((Predicate)cond, writer);
        }

        /// <summary>
        /// Mirror of SerializeGenericCondition. Only the byte IS_CONDITION selects a Condition;
        /// every other kind byte, not just IS_PREDICATE, is read as a Predicate.
        /// </summary>
        private static GenericCondition DeserializeGenericCondition(PlasticBinaryReader reader)
        {
            bool bIsNull = reader.ReadBoolean();
            if (bIsNull)
                return null;

            byte isCondition = reader.ReadByte();

            if (isCondition == IS_CONDITION)
                return DeserializeCondition(reader);

            return DeserializePredicate(reader);
        }

        /// <summary>
        /// Writes the parenthesis and negation flags, then the children as a count plus one generic
        /// node each, then the operators as a separate count plus one string each. Children go
        /// through SerializeGenericCondition, so each may be a condition, a predicate or null, and
        /// the tree is written depth-first. For example, 3 children and 2 operators write two
        /// flags, 3, three nodes, 2, two strings.
        /// </summary>
        internal static void SerializeCondition(Condition cond, PlasticBinaryWriter writer)
        {
            writer.WriteBool(cond.IsParented);
            writer.WriteBool(cond.IsNegated);

            writer.WriteInt32(cond.Conditions.Count);

            // Recursion depth equals the nesting depth of the condition tree, and the reader
            // recurses the same way.
            foreach (GenericCondition innerCond in cond.Conditions)
            {
                SerializeGenericCondition(innerCond, writer);
            }

            writer.WriteInt32(cond.Operators.Count);

            foreach (string op in cond.Operators)
            {
                writer.WriteString(op);
            }
        }

        /// <summary>
        /// Recursive mirror of SerializeCondition. A nested child is fully read, including its own
        /// children and operators, before the next sibling starts. Both lists are replaced with new
        /// ArrayLists, even when their counts are zero.
        /// </summary>
        internal static Condition DeserializeCondition(PlasticBinaryReader reader)
        {
            Condition cond = new Condition();
            cond.IsParented = reader.ReadBoolean();
            cond.IsNegated = reader.ReadBoolean();

            int condCount = reader.ReadInt32();
            cond.Conditions = new ArrayList();

            for (int i = 0; i < condCount; i++)
            {
                // A child written as null comes back as a null element, keeping its position in
                // the list.
                cond.Conditions.Add(DeserializeGenericCondition(reader));
            }

            int operatorsCount = reader.ReadInt32();
            cond.Operators = new ArrayList();

            for (int i = 0; i < operatorsCount; i++)
            {
                cond.Operators.Add(reader.ReadString());
            }

            return cond;
        }

        /// <summary>
        /// Writes the two flags, the field name, the field type as one byte, the operator string,
        /// then the two operand values, each with its own null handling. FieldType, like the query
        /// object type, must fit in a byte to keep its value.
        /// </summary>
        internal static void SerializePredicate(Predicate pred, PlasticBinaryWriter writer)
        {
            writer.WriteBool(pred.IsParented);
            writer.WriteBool(pred.IsNegated);
            writer.WriteString(pred.FieldName);
            writer.WriteByte((byte)pred.FieldType);
            writer.WriteString(pred.Operator);
            SerializePredicateValue(pred.Object1, writer);
            SerializePredicateValue(pred.Object2, writer);
        }

        internal static Predicate DeserializePredicate(PlasticBinaryReader reader)
        {
            // Every property set below, both operands included, comes from the stream, whatever
            // the constructor receives.
            Predicate pred = new Predicate(null, null);

            pred.IsParented = reader.ReadBoolean();
            pred.IsNegated = reader.ReadBoolean();
            pred.FieldName = reader.ReadString();
            pred.FieldType = (EnumQueryAttributeType)reader.ReadByte();
            pred.Operator = reader.ReadString();
            pred.Object1 = DeserializePredicateValue(reader);
            pred.Object2 = DeserializePredicateValue(reader);

            return pred;
        }

        /// <summary>
        /// Writes up to three "is null" flags: one for the value itself, then one before each of
        /// QueryValue and SolvedValue, with the tagged object after a false flag. For example, a
        /// value with QueryValue "abc" and no SolvedValue writes false, false, IS_STRING, "abc",
        /// true.
        /// </summary>
        internal static void SerializePredicateValue(PredicateValue pValue, PlasticBinaryWriter writer)
        {
            writer.WriteBool(pValue == null);

            if (pValue == null)
                return;

            writer.WriteBool(pValue.QueryValue == null);

            // The object is written only after a false flag, so it is never null when passed on.
            if (pValue.QueryValue != null)
                SerializePredicateValueObject(pValue.QueryValue, writer);

            writer.WriteBool(pValue.SolvedValue == null);

            if (pValue.SolvedValue != null)
                SerializePredicateValueObject(pValue.SolvedValue, writer);
        }

        /// <summary>
        /// Mirror of SerializePredicateValue. QueryValue is decoded first and handed to the
        /// constructor, null when its flag is true.
        /// </summary>
        internal static PredicateValue DeserializePredicateValue(PlasticBinaryReader reader)
        {
            bool bIsNull = reader.ReadBoolean();

            if (bIsNull)
                return null;

            bIsNull = reader.ReadBoolean();

            PredicateValue predValue;

            // The inner flag is true when QueryValue was null, so the constructor gets null and no
            // tagged object is read.
            if (!bIsNull)
                predValue = new PredicateValue(DeserializePredicateValueObject(reader));
            else
                predValue = new PredicateValue(null);

            bIsNull = reader.ReadBoolean();

            // SolvedValue is assigned only when a value follows; otherwise it stays as the
            // constructor left it.
            if (!bIsNull)
                predValue.SolvedValue = DeserializePredicateValueObject(reader);

            return predValue;
        }

        /// <summary>
        /// Tags the value with a one-byte code and writes it; only string, int, long and DateTime
        /// are handled. The checks match exact boxed types, so a short or other numeric type is not
        /// widened and reaches the exception. For example, 5 as int writes IS_INT and 4 bytes,
        /// while 5L writes IS_LONG and 8 bytes. The only caller here passes non-null values.
        /// </summary>
        internal static void SerializePredicateValueObject(object obj, PlasticBinaryWriter writer)
        {
            if (obj is string)
            {
                writer.WriteByte(IS_STRING);
                writer.WriteString((string)obj);

                return;
            }

            if (obj is int)
            {
                writer.WriteByte(IS_INT);
                writer.WriteInt32((int)obj);

                return;
            }

            if (obj is long)
            {
                writer.WriteByte(IS_LONG);
                writer.WriteInt64((long)obj);

                return;
            }

            if (obj is DateTime)
            {
                writer.WriteByte(IS_DATE);
                // Only Ticks is written, so DateTimeKind is not carried; the reader rebuilds the
                // value with new DateTime(ticks), whose Kind is Unspecified.
                writer.WriteInt64(((DateTime)obj).Ticks);

                return;
            }

            // Thrown for any other type, which stops the write partway through the query.
            throw new Exception(String.Format("Could not serialize object of type {0}", obj.GetType().ToString()));
        }

        /// <summary>
        /// Checks the tags in a different order from the writer, which is harmless because they are
        /// distinct. An unrecognized tag returns null and consumes nothing after the tag byte.
        /// </summary>
        internal static object DeserializePredicateValueObject(PlasticBinaryReader reader)
        {
            byte obType = reader.ReadByte();

            if (obType == IS_STRING)
                return reader.ReadString();

            if (obType == IS_LONG)
                return reader.ReadInt64();

            if (obType == IS_INT)
                return reader.ReadInt32();

            if (obType == IS_DATE)
                return new DateTime(reader.ReadInt64());

            return null;
        }

        /// <summary>
        /// Writes the object type byte, then the payload for that type. DeserializeQueryResult
        /// reads the byte to pick the matching reader, so a new result type needs a branch in both
        /// methods with the same encoding. Revision, changeset and marker results must already be
        /// their array wrapper types, since they are cast and write themselves. For a type with no
        /// branch, only the type byte is written and the reader returns null.
        /// </summary>
        public static void SerializeQueryResult(
            object result,
            PlasticBinaryWriter writer,
            EnumQueryObjectType type)
        {
            writer.WriteByte((byte)type);

            if (type == EnumQueryObjectType.Revision)
            {
                ((RevisionInfoArray)result).Serialize(writer);
                return;
            }

            if (type == EnumQueryObjectType.Changeset)
            {
                ((ChangesetExtendedInfoArray)result).Serialize(writer);
                return;
            }

            if (type == EnumQueryObjectType.Marker)
            {
                ((MarkerExtendedInfoArray)result).Serialize(writer);
                return;
            }

            // From here on, result may be a typed array, an ArrayList or a List of the element
            // type; ConvertToArray normalizes it before the element writer runs.
            if (type == EnumQueryObjectType.Branch)
            {
                ObjectSerialization.SerializeBranchInfoArray(
                    ConvertToArray<BranchInfo>(result), writer, true);
                return;
            }

            if (type == EnumQueryObjectType.AttributeEntity)
            {
                SerializeAttributeInfoArray(
                    ConvertToArray<AttributeInfo>(result), writer);
                return;
            }

            if (type == EnumQueryObjectType.Attribute)
            {
                ObjectSerialization.SerializeAttributeRealizationInfoArray(
                    ConvertToArray<AttributeRealizationInfo>(result), writer);
                return;
            }

            if (type == EnumQueryObjectType.LinkEntity)
            {
                ObjectSerialization.SerializeLinkInfoArray(
                    ConvertToArray<LinkInfo>(result), writer);
                return;
            }

            if (type == EnumQueryObjectType.Link)
            {
                SerializeLinkRealizationInfoArray(
                    ConvertToArray<LinkRealizationInfo>(result), writer);
                return;
            }

            if (type == EnumQueryObjectType.Merge)
            {
                SerializeMergeLinkRealizationInfoArray(
                    ConvertToArray<MergeLinkRealizationInfo>(result), writer);
                return;
            }

            if (type == EnumQueryObjectType.Shelve)
            {
                ObjectSerialization.SerializeChangesetInfoArray(
                    ConvertToArray<ChangesetInfo>(result), writer);
                return;
            }

            // User results are SEID values, written by SerializedSecurityObjectManager instead of
            // by the per-entry helpers in this class.
            if (type == EnumQueryObjectType.User)
            {
                SerializedSecurityObjectManager.SerializeSEIDArray(
                    ConvertToArray<SEID>(result), writer);
                return;
            }

            if (type == EnumQueryObjectType.RemovedRealization)
            {
                SerializeRemovedRealizationInfoArray(
                    ConvertToArray<RemovedRealizationInfo>(result), writer);
                return;
            }

            if (type == EnumQueryObjectType.MoveRealization)
            {
                SerializeMoveRealizationInfoArray(
                    ConvertToArray<MoveRealizationInfo>(result), writer);
                return;
            }

            if (type == EnumQueryObjectType.ReplicationLog)
            {
                SerializeReplicationLogEntryInfoArray(
                    ConvertToArray<Codice.CM.Common.Replication.ReplicationLogEntryInfo>(result), writer);
                return;
            }

            if (type == EnumQueryObjectType.ReplicationSource)
            {
                ObjectSerialization.SerializeReplicationSourceInfoArray(
                    ConvertToArray<Codice.CM.Common.Replication.ReplicationSourceInfo>(result), writer);
                return;
            }

            if (type == EnumQueryObjectType.Review)
            {
                SerializeReviewInfoArray(
                    ConvertToArray<ReviewInfo>(result), writer);
            }

            if (type == EnumQueryObjectType.ReviewComment)
            {
                SerializeReviewCommentInfoArray(
                    ConvertToArray<ReviewCommentInfo>(result), writer);
            }

            if (type == EnumQueryObjectType.ChangeReviewComment)
            {
                SerializeCodeReviewCommentInfoArray(
                    ConvertToArray<CodeReviewCommentInfo>(result), writer);
            }

            if (type == EnumQueryObjectType.SecuredPath)
            {
                SerializeExtendedSecuredPathInfoArray(
                    ConvertToArray<ExtendedSecuredPathInfo>(result), writer);
            }
        }

        /// <summary>
        /// Returns the input itself when it is already a T[], a new array for an ArrayList or a
        /// List&lt;T&gt;, and null for null or any other collection type.
        /// </summary>
        static T[] ConvertToArray<T>(object list)
        {
            if (list is T[])
                return (T[])list;

            // ArrayList.ToArray(typeof(T)) throws InvalidCastException if any element is not a T.
            if (list is ArrayList)
                return (T[])((ArrayList)list).ToArray(typeof(T));

            if (list is System.Collections.Generic.List<T>)
                return ((System.Collections.Generic.List<T>)list).ToArray();

            return null;
        }

        /// <summary>
        /// Reads the type byte written by SerializeQueryResult and dispatches on it. Revision,
        /// changeset and marker results come back as their array wrapper objects. Every other known
        /// type comes back as an ArrayList wrapping the typed array, whatever container the sender
        /// passed. An unknown type byte returns null and reads nothing more.
        /// </summary>
        public static object DeserializeQueryResult(PlasticBinaryReader reader)
        {
            EnumQueryObjectType type = (EnumQueryObjectType)reader.ReadByte();

            if (type == EnumQueryObjectType.Revision)
            {
                // The wrapper is built with a null argument and then filled by its own Deserialize
                // from the stream.
                RevisionInfoArray revInfoArray = new RevisionInfoArray(null);
                revInfoArray.Deserialize(reader);

                return revInfoArray;
            }

            if (type == EnumQueryObjectType.Changeset)
            {
                ChangesetExtendedInfoArray csetInfoArray = new ChangesetExtendedInfoArray(null);
                csetInfoArray.Deserialize(reader);
                return csetInfoArray;
            }

            if (type == EnumQueryObjectType.Marker)
            {
                MarkerExtendedInfoArray markerInfoArray = new MarkerExtendedInfoArray(null);
                markerInfoArray.Deserialize(reader);
                return markerInfoArray;
            }

            if (type == EnumQueryObjectType.Branch)
            {
                return new ArrayList(
                    ObjectSerialization.DeserializeBranchInfoArray(reader));
            }

            if (type == EnumQueryObjectType.AttributeEntity)
            {
                return new ArrayList(DeserializeAttributeInfoArray(reader));
            }

            if (type == EnumQueryObjectType.Attribute)
            {
                return new ArrayList(
                    ObjectSerialization.DeserializeAttributeRealizationInfoArray(reader));
            }

            if (type == EnumQueryObjectType.LinkEntity)
            {
                return new ArrayList(
                    ObjectSerialization.DeserializeLinkInfoArray(reader));
            }

            if (type == EnumQueryObjectType.Link)
            {
                return new ArrayList(
                    DeserializeLinkRealizationInfoArray(reader));
            }

            if (type == EnumQueryObjectType.Merge)
            {
                return new ArrayList(
                    DeserializeMergeLinkRealizationInfoArray(reader));
            }

            if (type == EnumQueryObjectType.Shelve)
            {
                return new ArrayList(
                    ObjectSerialization.DeserializeChangesetInfoArray(reader));
            }

            if (type == EnumQueryObjectType.User)
            {
                return new ArrayList(
                    SerializedSecurityObjectManager.DeserializeSEIDArray(reader));
            }

            if (type == EnumQueryObjectType.RemovedRealization)
            {
                return new ArrayList(
                    DeserializeRemovedRealizationInfoArray(reader));
            }

            if (type == EnumQueryObjectType.MoveRealization)
            {
                return new ArrayList(
                    DeserializeMoveRealizationInfoArray(reader));
            }

            if (type == EnumQueryObjectType.ReplicationLog)
            {
                return new ArrayList(
                    DeserializeReplicationLogEntryInfoArray(reader));
            }

            if (type == EnumQueryObjectType.ReplicationSource)
            {
                return new ArrayList(
                    ObjectSerialization.DeserializeReplicationSourceInfoArray(reader));
            }

            if (type == EnumQueryObjectType.Review)
            {
                return new ArrayList(
                    DeserializeReviewInfoArray(reader));
            }

            if (type == EnumQueryObjectType.ReviewComment)
            {
                return new ArrayList(
                    DeserializeReviewCommentInfoArray(reader));
            }

            if (type == EnumQueryObjectType.ChangeReviewComment)
            {
                return new ArrayList(
                    DeserializeCodeReviewCommentInfoArray(reader));
            }

            if (type == EnumQueryObjectType.SecuredPath)
            {
                return new ArrayList(
                    DeserializeExtendedSecuredPathInfoArray(reader));
            }

            return null;
        }

        /// <summary>
        /// Array layout shared by the helpers below: an int32 count, each entry written through one
        /// SerializedObjectManager, then the SEID hashtable. The table is given to the manager
        /// before the loop and written only after it, so it holds whatever the manager gathered
        /// while writing the entries.
        /// </summary>
        public static void SerializeAttributeInfoArray(
           AttributeInfo[] attInfos, PlasticBinaryWriter writer)
        {
            Hashtable seidTable = new Hashtable();
            SerializedObjectManager manager =
                new SerializedObjectManager(seidTable, true, true);

            writer.WriteInt32(attInfos.Length);

            for (int i = 0; i < attInfos.Length; i++)
                manager.SerializeAttributeInfo(attInfos[i], writer);

            SerializationHelper helper = new SerializationHelper();
            helper.SerializeSEIDHashtable(seidTable, writer);
        }

        /// <summary>
        /// Reads in two passes: first all the entries, then the SEID array written after them, then
        /// each entry's Owner is replaced by ResolveSEIDField against that array. The manager gets
        /// no table on this side. An entry the manager returns as something other than
        /// AttributeInfo becomes null through "as" and is skipped when owners are resolved.
        /// </summary>
        public static AttributeInfo[] DeserializeAttributeInfoArray(
            PlasticBinaryReader reader)
        {
            SerializedObjectManager om = new SerializedObjectManager(
                null, true, true);

            int arraySize = reader.ReadInt32();

            System.Collections.Generic.List<AttributeInfo> attInfoList =
                new System.Collections.Generic.List<AttributeInfo>();

            for (int i = 0; i < arraySize; i++)
                attInfoList.Add(om.DeserializeAttributeInfo(reader) as AttributeInfo);

            AttributeInfo[] attInfos = attInfoList.ToArray();

            SerializationHelper helper = new SerializationHelper();
            // This read must follow every entry, because the writer appended the table after the
            // last one.
            SEID[] seids = helper.DeserializeSEIDArray(reader);

            for (int i = 0; i < arraySize; i++)
            {
                if (attInfos[i] != null)
                    attInfos[i].Owner = helper.ResolveSEIDField(
                        attInfos[i].Owner, seids);
            }

            return attInfos;
        }

        /// <summary>
        /// Same count, entries, SEID table layout as the attribute array. Each link is written by
        /// SerializeLinkRealizationInfo, so its source and destination objects also go through the
        /// shared manager.
        /// </summary>
        public static void SerializeLinkRealizationInfoArray(
          LinkRealizationInfo[] lnkInfos, PlasticBinaryWriter writer)
        {
            Hashtable seidTable = new Hashtable();
            SerializedObjectManager manager =
                new SerializedObjectManager(seidTable, true, true);

            writer.WriteInt32(lnkInfos.Length);

            for (int i = 0; i < lnkInfos.Length; i++)
                SerializeLinkRealizationInfo(manager, lnkInfos[i], writer);

            SerializationHelper helper = new SerializationHelper();
            helper.SerializeSEIDHashtable(seidTable, writer);
        }

        /// <summary>
        /// Resolves three owners per non-null link: the link's own, its source object's and its
        /// destination object's, all against the one SEID array read after the entries. Null
        /// entries stay null in the returned array.
        /// </summary>
        public static LinkRealizationInfo[] DeserializeLinkRealizationInfoArray(
            PlasticBinaryReader reader)
        {
            SerializedObjectManager om = new SerializedObjectManager(
                null, true, true);

            int arraySize = reader.ReadInt32();

            System.Collections.Generic.List<LinkRealizationInfo> lnkInfoList =
                new System.Collections.Generic.List<LinkRealizationInfo>();

            for (int i = 0; i < arraySize; i++)
                lnkInfoList.Add(DeserializeLinkRealizationInfo(om, reader));

            LinkRealizationInfo[] lnkInfos = lnkInfoList.ToArray();

            SerializationHelper helper = new SerializationHelper();
            SEID[] seids = helper.DeserializeSEIDArray(reader);

            for (int i = 0; i < arraySize; i++)
            {
                if (lnkInfos[i] != null)
                {
                    lnkInfos[i].Owner = helper.ResolveSEIDField(
                        lnkInfos[i].Owner, seids);

                    lnkInfos[i].SourceObject.Owner = helper.ResolveSEIDField(
                        lnkInfos[i].SourceObject.Owner, seids);

                    lnkInfos[i].DestinationObject.Owner = helper.ResolveSEIDField(
                        lnkInfos[i].DestinationObject.Owner, seids);
                }
            }

            return lnkInfos;
        }

        /// <summary>
        /// Same layout. Each entry's header goes through the shared manager, while its source,
        /// destination and base objects are written by SecurityHandlerMessagesSerialization.
        /// </summary>
        public static void SerializeMergeLinkRealizationInfoArray(
            MergeLinkRealizationInfo[] mergeLinks, PlasticBinaryWriter writer)
        {
            Hashtable seidTable = new Hashtable();
            SerializedObjectManager manager =
                new SerializedObjectManager(seidTable, true, true);

            writer.WriteInt32(mergeLinks.Length);

            for (int i = 0; i < mergeLinks.Length; i++)
                SerializeMergeLinkRealizationInfo(
                    manager, mergeLinks[i], writer);

            SerializationHelper helper = new SerializationHelper();
            helper.SerializeSEIDHashtable(seidTable, writer);
        }

        /// <summary>
        /// Only the Owner of each merge link is resolved against the SEID array. The objects inside
        /// it were read by SecurityHandlerMessagesSerialization and are left as that reader
        /// returned them.
        /// </summary>
        public static MergeLinkRealizationInfo[] DeserializeMergeLinkRealizationInfoArray(
          PlasticBinaryReader reader)
        {
            SerializedObjectManager om = new SerializedObjectManager(
                null, true, true);

            int arraySize = reader.ReadInt32();

            System.Collections.Generic.List<MergeLinkRealizationInfo> mergeLnkInfoList =
                new System.Collections.Generic.List<MergeLinkRealizationInfo>();

            for (int i = 0; i < arraySize; i++)
                mergeLnkInfoList.Add(DeserializeMergeLinkRealizationInfo(om, reader));

            MergeLinkRealizationInfo[] mergeLnkInfos = mergeLnkInfoList.ToArray();

            SerializationHelper helper = new SerializationHelper();
            SEID[] seids = helper.DeserializeSEIDArray(reader);

            for (int i = 0; i < arraySize; i++)
            {
                if (mergeLnkInfos[i] != null)
                    mergeLnkInfos[i].Owner = helper.ResolveSEIDField(
                        mergeLnkInfos[i].Owner, seids);
            }

            return mergeLnkInfos;
        }

        /// <summary>
        /// The count is written before the manager is created; the stream is still count, entries,
        /// SEID table.
        /// </summary>
        public static void SerializeRemovedRealizationInfoArray(
            RemovedRealizationInfo[] remInfos, PlasticBinaryWriter writer)
        {
            writer.WriteInt32(remInfos.Length);

            Hashtable seidTable = new Hashtable();
            SerializedObjectManager manager =
                new SerializedObjectManager(seidTable, true, true);

            for (int i = 0; i < remInfos.Length; i++)
            {
                SerializeRemovedRealizationInfo(manager, remInfos[i], writer);
            }

            SerializationHelper helper = new SerializationHelper();
            helper.SerializeSEIDHashtable(seidTable, writer);
        }

        /// <summary>
        /// Resolves both the entry's Owner and the Owner of its directory revision, since
        /// SerializeRemovedRealizationInfo writes both through the shared manager.
        /// </summary>
        public static RemovedRealizationInfo[] DeserializeRemovedRealizationInfoArray(
            PlasticBinaryReader reader)
        {
            int arraySize = reader.ReadInt32();

            SerializedObjectManager om = new SerializedObjectManager(
                null, true, true);

            System.Collections.Generic.List<RemovedRealizationInfo> remInfoList =
                new System.Collections.Generic.List<RemovedRealizationInfo>();

            for (int i = 0; i < arraySize; i++)
                remInfoList.Add(DeserializeRemovedRealizationInfo(om, reader));

            RemovedRealizationInfo[] remInfos = remInfoList.ToArray();

            SerializationHelper helper = new SerializationHelper();
            SEID[] seids = helper.DeserializeSEIDArray(reader);

            for (int i = 0; i < arraySize; i++)
            {
                if (remInfos[i] != null)
                {
                    remInfos[i].Owner = helper.ResolveSEIDField(
                        remInfos[i].Owner, seids);
                    remInfos[i].DirRev.Owner = helper.ResolveSEIDField(
                        remInfos[i].DirRev.Owner, seids);
                }
            }

            return remInfos;
        }

        /// <summary>
        /// Same layout as the removed-realization array, with each entry carrying two directory
        /// revisions.
        /// </summary>
        public static void SerializeMoveRealizationInfoArray(
            MoveRealizationInfo[] mvInfos, PlasticBinaryWriter writer)
        {
            writer.WriteInt32(mvInfos.Length);

            Hashtable seidTable = new Hashtable();
            SerializedObjectManager manager =
                new SerializedObjectManager(seidTable, true, true);

            for (int i = 0; i < mvInfos.Length; i++)
            {
                SerializeMoveRealizationInfo(manager, mvInfos[i], writer);
            }

            SerializationHelper helper = new SerializationHelper();
            helper.SerializeSEIDHashtable(seidTable, writer);
        }

        /// <summary>
        /// Resolves three owners per entry: the move's own and those of its source and destination
        /// directory revisions.
        /// </summary>
        public static MoveRealizationInfo[] DeserializeMoveRealizationInfoArray(
            PlasticBinaryReader reader)
        {
            int arraySize = reader.ReadInt32();

            SerializedObjectManager om = new SerializedObjectManager(
                null, true, true);

            System.Collections.Generic.List<MoveRealizationInfo> mvInfoList =
                new System.Collections.Generic.List<MoveRealizationInfo>();

            for (int i = 0; i < arraySize; i++)
                mvInfoList.Add(DeserializeMoveRealizationInfo(om, reader));

            MoveRealizationInfo[] mvInfos = mvInfoList.ToArray();

            SerializationHelper helper = new SerializationHelper();
            SEID[] seids = helper.DeserializeSEIDArray(reader);

            for (int i = 0; i < arraySize; i++)
            {
                if (mvInfos[i] != null)
                {
                    mvInfos[i].Owner = helper.ResolveSEIDField(
                        mvInfos[i].Owner, seids);
                    mvInfos[i].SrcDirRev.Owner = helper.ResolveSEIDField(
                        mvInfos[i].SrcDirRev.Owner, seids);
                    mvInfos[i].DstDirRev.Owner = helper.ResolveSEIDField(
                        mvInfos[i].DstDirRev.Owner, seids);
                }
            }

            return mvInfos;

        }

        /// <summary>
        /// Same count, entries, SEID table layout. Entries are written by
        /// SerializeReplicationLogEntryInfo, which stores each owner as an index obtained from the
        /// shared manager.
        /// </summary>
        public static void SerializeReplicationLogEntryInfoArray(
            Codice.CM.Common.Replication.ReplicationLogEntryInfo[] logInfos,
            PlasticBinaryWriter writer)
        {
            Hashtable seidTable = new Hashtable();
            SerializedObjectManager manager =
                new SerializedObjectManager(seidTable, true, true);

            writer.WriteInt32(logInfos.Length);

            for (int i = 0; i < logInfos.Length; i++)
                SerializeReplicationLogEntryInfo(manager, logInfos[i], writer);

            SerializationHelper helper = new SerializationHelper();
            helper.SerializeSEIDHashtable(seidTable, writer);
        }


        /// <summary>
        /// Owners read by DeserializeReplicationLogEntryInfo are SEIDs built from a table index,
        /// and the loop below swaps them for the SEIDs from the trailing array.
        /// </summary>
        public static Codice.CM.Common.Replication.ReplicationLogEntryInfo[]
            DeserializeReplicationLogEntryInfoArray(
                PlasticBinaryReader reader)
        {
            int arraySize = reader.ReadInt32();

            SerializedObjectManager om = new SerializedObjectManager(
                null, true, true);

            System.Collections.Generic.List<Codice.CM.Common.Replication.ReplicationLogEntryInfo> logInfoList =
                new System.Collections.Generic.List<Codice.CM.Common.Replication.ReplicationLogEntryInfo>();

            for (int i = 0; i < arraySize; i++)
                logInfoList.Add(DeserializeReplicationLogEntryInfo(om, reader));

            Codice.CM.Common.Replication.ReplicationLogEntryInfo[] logInfos =
                logInfoList.ToArray();

            SerializationHelper helper = new SerializationHelper();
            SEID[] seids = helper.DeserializeSEIDArray(reader);

            for (int i = 0; i < arraySize; i++)
            {
                // Entries whose owner came through as the null index have a null Owner and are
                // skipped here.
                if (logInfos[i] != null && logInfos[i].Owner != null)
                    logInfos[i].Owner = helper.ResolveSEIDField(
                        logInfos[i].Owner, seids);
            }

            return logInfos;
        }

        /// <summary>
        /// Same layout, with each review written by the manager itself.
        /// </summary>
        public static void SerializeReviewInfoArray(
           ReviewInfo[] rvwInfos, PlasticBinaryWriter writer)
        {
            Hashtable seidTable = new Hashtable();
            SerializedObjectManager manager =
                new SerializedObjectManager(seidTable, true, true);

            writer.WriteInt32(rvwInfos.Length);

            for (int i = 0; i < rvwInfos.Length; i++)
                manager.SerializeReviewInfo(rvwInfos[i], writer);

            SerializationHelper helper = new SerializationHelper();
            helper.SerializeSEIDHashtable(seidTable, writer);
        }

        /// <summary>
        /// Resolves two SEID fields per review, Owner and Assignee, against the trailing array.
        /// </summary>
        public static ReviewInfo[] DeserializeReviewInfoArray(
            PlasticBinaryReader reader)
        {
            SerializedObjectManager om = new SerializedObjectManager(
                null, true, true);

            int arraySize = reader.ReadInt32();

            System.Collections.Generic.List<ReviewInfo> rvwInfoList =
                new System.Collections.Generic.List<ReviewInfo>();

            for (int i = 0; i < arraySize; i++)
                rvwInfoList.Add(om.DeserializeReviewInfo(reader) as ReviewInfo);

            ReviewInfo[] rvwInfos = rvwInfoList.ToArray();

            SerializationHelper helper = new SerializationHelper();
            SEID[] seids = helper.DeserializeSEIDArray(reader);

            for (int i = 0; i < arraySize; i++)
            {
                if (rvwInfos[i] != null)
                {
                    rvwInfos[i].Owner = helper.ResolveSEIDField(
                        rvwInfos[i].Owner, seids);

                    rvwInfos[i].Assignee = helper.ResolveSEIDField(
                        rvwInfos[i].Assignee, seids);
                }
            }

            return rvwInfos;
        }

        /// <summary>
        /// Same layout, with each comment written by the manager itself.
        /// </summary>
        public static void SerializeReviewCommentInfoArray(
           ReviewCommentInfo[] commentsInfo, PlasticBinaryWriter writer)
        {
            Hashtable seidTable = new Hashtable();
            SerializedObjectManager manager =
                new SerializedObjectManager(seidTable, true, true);

            writer.WriteInt32(commentsInfo.Length);

            for (int i = 0; i < commentsInfo.Length; i++)
                manager.SerializeReviewCommentInfo(commentsInfo[i], writer);

            SerializationHelper helper = new SerializationHelper();
            helper.SerializeSEIDHashtable(seidTable, writer);
        }

        /// <summary>
        /// Only Owner is resolved on the way back.
        /// </summary>
        public static ReviewCommentInfo[] DeserializeReviewCommentInfoArray(
            PlasticBinaryReader reader)
        {
            SerializedObjectManager om = new SerializedObjectManager(
                null, true, true);

            int arraySize = reader.ReadInt32();

            System.Collections.Generic.List<ReviewCommentInfo> commentsInfoList =
                new System.Collections.Generic.List<ReviewCommentInfo>();

            for (int i = 0; i < arraySize; i++)
                commentsInfoList.Add(om.DeserializeReviewCommentInfo(reader) 
                    as ReviewCommentInfo);

            ReviewCommentInfo[] commentsInfo = commentsInfoList.ToArray();

            SerializationHelper helper = new SerializationHelper();
            SEID[] seids = helper.DeserializeSEIDArray(reader);

            for (int i = 0; i < arraySize; i++)
            {
                if (commentsInfo[i] != null)
                {
                    commentsInfo[i].Owner = helper.ResolveSEIDField(
                        commentsInfo[i].Owner, seids);
                }
            }

            return commentsInfo;
        }

        /// <summary>
        /// Same layout, with each code review comment written by the manager itself.
        /// </summary>
        public static void SerializeCodeReviewCommentInfoArray(
           CodeReviewCommentInfo[] commentsInfo, PlasticBinaryWriter writer)
        {
            Hashtable seidTable = new Hashtable();
            SerializedObjectManager manager =
                new SerializedObjectManager(seidTable, true, true);

            writer.WriteInt32(commentsInfo.Length);

            for (int i = 0; i < commentsInfo.Length; i++)
                manager.SerializeCodeReviewCommentInfo(commentsInfo[i], writer);

            SerializationHelper helper = new SerializationHelper();
            helper.SerializeSEIDHashtable(seidTable, writer);
        }

        /// <summary>
        /// Only Owner is resolved on the way back.
        /// </summary>
        public static CodeReviewCommentInfo[] DeserializeCodeReviewCommentInfoArray(
            PlasticBinaryReader reader)
        {
            SerializedObjectManager om = new SerializedObjectManager(
                null, true, true);

            int arraySize = reader.ReadInt32();

            System.Collections.Generic.List<CodeReviewCommentInfo> commentsInfoList =
                new System.Collections.Generic.List<CodeReviewCommentInfo>();

            for (int i = 0; i < arraySize; i++)
                commentsInfoList.Add(om.DeserializeCodeReviewCommentInfo(reader)
                    as CodeReviewCommentInfo);

            CodeReviewCommentInfo[] commentsInfo = commentsInfoList.ToArray();

            SerializationHelper helper = new SerializationHelper();
            SEID[] seids = helper.DeserializeSEIDArray(reader);

            for (int i = 0; i < arraySize; i++)
            {
                if (commentsInfo[i] != null)
                {
                    commentsInfo[i].Owner = helper.ResolveSEIDField(
                        commentsInfo[i].Owner, seids);
                }
            }

            return commentsInfo;
        }

        /// <summary>
        /// Same layout; each entry is the base secured-path record followed by its branch names.
        /// </summary>
        public static void SerializeExtendedSecuredPathInfoArray(
            ExtendedSecuredPathInfo[] pathInfos, PlasticBinaryWriter writer)
        {
            Hashtable seidTable = new Hashtable();
            SerializedObjectManager manager =
                new SerializedObjectManager(seidTable, true, true);

            writer.WriteInt32(pathInfos.Length);

            for (int i = 0; i < pathInfos.Length; i++)
                SerializeExtendedSecuredPathInfo(manager, pathInfos[i], writer);

            SerializationHelper helper = new SerializationHelper();
            helper.SerializeSEIDHashtable(seidTable, writer);
        }

        /// <summary>
        /// Only Owner is resolved against the trailing SEID array.
        /// </summary>
        public static ExtendedSecuredPathInfo[] DeserializeExtendedSecuredPathInfoArray(
            PlasticBinaryReader reader)
        {
            SerializedObjectManager om = new SerializedObjectManager(
                null, true, true);

            int arraySize = reader.ReadInt32();

            System.Collections.Generic.List<ExtendedSecuredPathInfo> commentsInfoList =
                new System.Collections.Generic.List<ExtendedSecuredPathInfo>();

            for (int i = 0; i < arraySize; i++)
                commentsInfoList.Add(DeserializeExtendedSecuredPathInfo(om, reader));

            ExtendedSecuredPathInfo[] commentsInfo = commentsInfoList.ToArray();

            SerializationHelper helper = new SerializationHelper();
            SEID[] seids = helper.DeserializeSEIDArray(reader);

            for (int i = 0; i < arraySize; i++)
            {
                if (commentsInfo[i] != null)
                {
                    commentsInfo[i].Owner = helper.ResolveSEIDField(
                        commentsInfo[i].Owner, seids);
                }
            }

            return commentsInfo;
        }

        /// <summary>
        /// The manager writes the common repository-object header first, even for a null link. The
        /// reader treats a header Id equal to NULL_OBJECT_ID as a null entry and stops there, which
        /// is why nothing else is written for null. Then come the link id, the name, and the source
        /// and destination objects through the same manager.
        /// </summary>
        private static void SerializeLinkRealizationInfo(
            SerializedObjectManager manager,
            LinkRealizationInfo lnkInfo,
            PlasticBinaryWriter writer)
        {
            manager.SerializeRepObjectInfo(lnkInfo, writer);

            if (lnkInfo == null)
                return;

            writer.WriteInt64(lnkInfo.IdLink);

            // A null name is written as an empty string, so it arrives as an empty string, not
            // null.
            if (String.IsNullOrEmpty(lnkInfo.LinkName))
                writer.WriteString(String.Empty);
            else
                writer.WriteString(lnkInfo.LinkName);

            manager.SerializeRepObjectInfo(lnkInfo.SourceObject, writer);
            manager.SerializeRepObjectInfo(lnkInfo.DestinationObject, writer);
        }

        /// <summary>
        /// Fills the header of a new LinkRealizationInfo in place from the stream. An Id of
        /// NULL_OBJECT_ID means the sender had a null entry and nothing else follows for it.
        /// </summary>
        private static LinkRealizationInfo DeserializeLinkRealizationInfo(
            SerializedObjectManager manager,
            PlasticBinaryReader reader)
        {
            LinkRealizationInfo lnkInfo = new LinkRealizationInfo();

            manager.DeserializeRepObjectInfo(lnkInfo, reader);

            // Is Null
            if (lnkInfo.Id == NULL_OBJECT_ID)
                return null;

            lnkInfo.IdLink = reader.ReadInt64();
            lnkInfo.LinkName = reader.ReadString();

            lnkInfo.SourceObject = new RepObjectInfo();
            lnkInfo.DestinationObject = new RepObjectInfo();

            lnkInfo.SourceObject = new RepObjectInfo();
            manager.DeserializeRepObjectInfo(lnkInfo.SourceObject, reader);

            lnkInfo.DestinationObject = new RepObjectInfo();
            manager.DeserializeRepObjectInfo(lnkInfo.DestinationObject, reader);

            return lnkInfo;
        }

        /// <summary>
        /// After the shared header, writes the link id, the name, the source and destination
        /// objects, then an "is null" flag for BaseObject, with the object following only when it
        /// exists. Unlike SerializeLinkRealizationInfo, the name is written as it is.
        /// </summary>
        private static void SerializeMergeLinkRealizationInfo(
            SerializedObjectManager manager,
            MergeLinkRealizationInfo mergeLink,
            PlasticBinaryWriter writer)
        {
            manager.SerializeRepObjectInfo(mergeLink, writer);

            if (mergeLink == null)
                return;

            writer.WriteInt64(mergeLink.IdLink);
            writer.WriteString(mergeLink.LinkName);
            SecurityHandlerMessagesSerialization.SerializeObjectInfo(
                mergeLink.SourceObject, writer);

            SecurityHandlerMessagesSerialization.SerializeObjectInfo(
                mergeLink.DestinationObject, writer);

            writer.WriteBool(mergeLink.BaseObject == null);

            if (mergeLink.BaseObject == null)
                return;

            SecurityHandlerMessagesSerialization.SerializeObjectInfo(
                mergeLink.BaseObject, writer);
        }

        /// <summary>
        /// The decoded objects are cast with "as", so anything other than a RepObjectInfo from
        /// DeserializeObjectInfo becomes null instead of throwing. A true base flag ends the entry
        /// with BaseObject unset.
        /// </summary>
        private static MergeLinkRealizationInfo DeserializeMergeLinkRealizationInfo(
          SerializedObjectManager manager,
          PlasticBinaryReader reader)
        {
            MergeLinkRealizationInfo mergeLink = new MergeLinkRealizationInfo();

            manager.DeserializeRepObjectInfo(mergeLink, reader);

            // Is Null
            if (mergeLink.Id == NULL_OBJECT_ID)
                return null;

            mergeLink.IdLink = reader.ReadInt64();
            mergeLink.LinkName = reader.ReadString();

            mergeLink.SourceObject = SecurityHandlerMessagesSerialization.
                DeserializeObjectInfo(reader) as RepObjectInfo;
            mergeLink.DestinationObject = SecurityHandlerMessagesSerialization.
                DeserializeObjectInfo(reader) as RepObjectInfo;

            // merge - read base revision
            if (reader.ReadBoolean())
                return mergeLink;

            mergeLink.BaseObject = SecurityHandlerMessagesSerialization.
                DeserializeObjectInfo(reader) as RepObjectInfo;

            return mergeLink;
        }

        /// <summary>
        /// After the shared header, writes the item id, the directory revision through the manager,
        /// and the path string; DeserializeRemovedRealizationInfo reads them in that order.
        /// </summary>
        private static void SerializeRemovedRealizationInfo(
            SerializedObjectManager manager,
            RemovedRealizationInfo remInfo, PlasticBinaryWriter writer)
        {
            manager.SerializeRepObjectInfo(remInfo, writer);

            if (remInfo == null)
                return;

            writer.WriteInt64(remInfo.ItemId);
            manager.SerializeRevisionInfo(remInfo.DirRev, writer);
            writer.WriteString(remInfo.CmPath);
        }

        private static RemovedRealizationInfo DeserializeRemovedRealizationInfo(
            SerializedObjectManager manager,
            PlasticBinaryReader reader)
        {
            RemovedRealizationInfo remInfo = new RemovedRealizationInfo();

            manager.DeserializeRepObjectInfo(remInfo, reader);

            // Is Null
            if (remInfo.Id == NULL_OBJECT_ID)
                return null;

            remInfo.ItemId = reader.ReadInt64();
            remInfo.DirRev = manager.DeserializeRevisionInfo(reader);
            remInfo.CmPath = reader.ReadString();

            return remInfo;
        }

        /// <summary>
        /// After the shared header, writes the item id, then the source directory revision and
        /// path, then the destination directory revision and path.
        /// </summary>
        private static void SerializeMoveRealizationInfo(
            SerializedObjectManager manager,
            MoveRealizationInfo mvInfo, PlasticBinaryWriter writer)
        {
            manager.SerializeRepObjectInfo(mvInfo, writer);

            if (mvInfo == null)
                return;

            writer.WriteInt64(mvInfo.ItemId);

            manager.SerializeRevisionInfo(mvInfo.SrcDirRev, writer);
            writer.WriteString(mvInfo.SrcCmPath);

            manager.SerializeRevisionInfo(mvInfo.DstDirRev, writer);
            writer.WriteString(mvInfo.DstCmPath);
        }

        private static MoveRealizationInfo DeserializeMoveRealizationInfo(
            SerializedObjectManager manager,
            PlasticBinaryReader reader)
        {
            MoveRealizationInfo mvInfo = new MoveRealizationInfo();

            manager.DeserializeRepObjectInfo(mvInfo, reader);

            // Is null
            if (mvInfo.Id == NULL_OBJECT_ID)
                return null;

            mvInfo.ItemId = reader.ReadInt64();

            mvInfo.SrcDirRev = manager.DeserializeRevisionInfo(reader);
            mvInfo.SrcCmPath = reader.ReadString();

            mvInfo.DstDirRev = manager.DeserializeRevisionInfo(reader);
            mvInfo.DstCmPath = reader.ReadString();

            return mvInfo;
        }

        /// <summary>
        /// Writes its own header instead of the manager's: the entry Id, or NULL_OBJECT_ID alone
        /// for a null entry. Then it writes the source, the package flag, the owner as a 16-bit
        /// index and the timestamp as ticks.
        /// </summary>
        private static void SerializeReplicationLogEntryInfo(
            SerializedObjectManager manager,
            Codice.CM.Common.Replication.ReplicationLogEntryInfo logInfo,
            PlasticBinaryWriter writer)
        {
            // Serialize NULL object
            if (logInfo == null)
            {
                writer.WriteInt64(NULL_OBJECT_ID);
                return;
            }

            writer.WriteInt64(logInfo.Id);

            ObjectSerialization.SerializeReplicationSourceInfo(logInfo.Source, writer);

            writer.WriteBool(logInfo.bPackage);

            // The owner travels as a short index rather than a SEID;
            // DeserializeReplicationLogEntryInfoArray resolves it after reading the trailing
            // table.
            short ownerIndex = manager.GetSeidIndex(logInfo.Owner);

            writer.WriteInt16(ownerIndex);

            writer.WriteInt64(logInfo.UtcTimeStamp.Ticks);
        }

        /// <summary>
        /// Reads the id first and stops at NULL_OBJECT_ID. The owner index is read only when
        /// HasToSerializeSeid is true, while the writer always writes it, so the stream lines up
        /// only when that call is true on the reading manager. A non-null index becomes a SEID
        /// whose first argument is the index as text, and the array method later resolves it.
        /// </summary>
        private static Codice.CM.Common.Replication.ReplicationLogEntryInfo DeserializeReplicationLogEntryInfo(
            SerializedObjectManager manager,
            PlasticBinaryReader reader)
        {
            long logId = reader.ReadInt64();

            //Is Null
            if (logId == NULL_OBJECT_ID)
                return null;

            Codice.CM.Common.Replication.ReplicationLogEntryInfo logInfo =
                new Codice.CM.Common.Replication.ReplicationLogEntryInfo();

            logInfo.Id = logId;

            logInfo.Source = ObjectSerialization.DeserializeReplicationSourceInfo(reader);

            logInfo.bPackage = reader.ReadBoolean();

            if (manager.HasToSerializeSeid())
            {
                short ownerIndex = reader.ReadInt16();

                // serializer index for null seid is -1
                if (ownerIndex != -1)
                    logInfo.Owner = new SEID(ownerIndex.ToString(), false);
            }

            // Rebuilt from ticks alone, so its Kind is Unspecified even though the value was
            // written from UtcTimeStamp.
            logInfo.UtcTimeStamp = new DateTime(reader.ReadInt64());

            return logInfo;
        }

        /// <summary>
        /// SecurityHandlerMessagesSerialization writes the base record. After it, only non-null
        /// paths get their branch names as an int32 count plus one string each.
        /// </summary>
        private static void SerializeExtendedSecuredPathInfo(
            SerializedObjectManager manager,
            ExtendedSecuredPathInfo pathInfo,
            PlasticBinaryWriter writer)
        {
            SecurityHandlerMessagesSerialization.SerializeSecuredPathInfo(
                manager, pathInfo, writer);

            if (pathInfo == null)
                return;

            writer.WriteInt32(pathInfo.BrNames.Length);

            for (int i = 0; i < pathInfo.BrNames.Length; i++)
                writer.WriteString(pathInfo.BrNames[i]);
        }

        /// <summary>
        /// Reads the base record and returns null when the base reader does, reading no branch
        /// names. Otherwise it builds a new ExtendedSecuredPathInfo, copying the repository-object
        /// fields via CopyRepObject and Path, Tag and BrIds by assignment.
        /// </summary>
        private static ExtendedSecuredPathInfo DeserializeExtendedSecuredPathInfo(
            SerializedObjectManager manager,
            PlasticBinaryReader reader)
        {
            SecuredPathInfo baseObj = SecurityHandlerMessagesSerialization.DeserializeSecuredPathInfo(
                manager, reader);

            if (baseObj == null)
                return null;

            ExtendedSecuredPathInfo pathInfo = new ExtendedSecuredPathInfo();
            SerializedObjectManager.CopyRepObject(baseObj, pathInfo);

            pathInfo.Path = baseObj.Path;
            pathInfo.Tag = baseObj.Tag;
            pathInfo.BrIds = baseObj.BrIds;

            // BrNames is always a new array, empty when the count is zero or below.
            int arraySize = reader.ReadInt32();
            System.Collections.Generic.List<string> brNames =
                new System.Collections.Generic.List<string>();

            for (int i = 0; i < arraySize; i++)
                brNames.Add(reader.ReadString());

            pathInfo.BrNames = brNames.ToArray();

            return pathInfo;
        }

        /// <summary>
        /// Header Id that marks a null entry in these streams; each entry reader compares the
        /// decoded Id against it.
        /// </summary>
        private const long NULL_OBJECT_ID = -5;

        /// <summary>
        /// Kind byte written after a false null flag on a GenericCondition; only IS_CONDITION is
        /// checked when reading.
        /// </summary>
        private static readonly byte IS_CONDITION = 1;
        private static readonly byte IS_PREDICATE = 2;

        /// <summary>
        /// Type tags for predicate value objects. They share numbers with the condition kinds,
        /// which is harmless because each set is read at its own position. Writer and reader must
        /// use the same values.
        /// </summary>
        private static readonly byte IS_INT = 0;
        private static readonly byte IS_LONG = 1;
        private static readonly byte IS_STRING = 2;
        private static readonly byte IS_DATE = 3;
    }
}
