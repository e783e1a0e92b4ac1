/*
 * Builds conditions that filter attribute rows for a query predicate.
 * AttributeFindConditionBuilder reads the predicate's field type, turns the predicate into a typed
 * test with FieldConditionBuilder, and passes the test to one of the condition types here. Id,
 * Guid and date tests run directly on each row's fields. Name, source, value, owner and
 * replication predicates are instead resolved once, at build time, against other repository files
 * into a set of name offsets or ids, so Matches becomes a set lookup. The comment and exact-name
 * conditions do a lookup for every row they test.
 */
using System;
using System.Collections.Generic;
using DatalayerFs.Serializers;
using DatalayerFs.DataQueries;
using DatalayerFs.Serializers.Names;
using Codice.CM.Common;

namespace DatalayerFs.FindConditions
{
    internal static class AttributeFindConditionBuilder
    {
        /// <summary>
        /// Each case returns on its own, and a field type that is not listed reaches the throw
        /// after the switch. The orgId, repId and storageFiles arguments are used only by cases
        /// that read other repository files, and commentFinder only by the Comment case.
        /// </summary>
        internal static IFindCondition<AttributeRow> BuildFromPredicate(
            uint orgId, RepId repId, Predicate predicate, CommentFinder commentFinder, StorageFiles storageFiles)
        {
            switch (predicate.FieldType)
            {
                case EnumQueryAttributeType.AttributeEntityName:
                    {
                        Func<string, bool> nameCondition = FieldConditionBuilder.BuildStringCondition(predicate);

                        // The name test runs once over the repository's attribute names file, and
                        // only the resulting offsets are kept. FindByAttributeNameCondition then
                        // matches a row when its NameOffset is one of them.
                        HashSet<long> offsets = NameReader.ReadOffsets(
                            nameCondition, storageFiles.GetRepositoryAttributeNamesFile(orgId, repId));

                        return new FindByAttributeNameCondition(offsets);
                    }

                case EnumQueryAttributeType.AttributeEntitySource:
                    {
                        Func<int, bool> sourceIdCondition = FieldConditionBuilder.BuildIntCondition(predicate);
                        return FindByAttributeSource.Build(orgId, repId, sourceIdCondition, storageFiles);
                    }

                case EnumQueryAttributeType.AttributeEntityValue:
                    {
                        Func<string, bool> attributeValueCondition = FieldConditionBuilder.BuildStringCondition(predicate);
                        return FindByAttributeValue.Build(orgId, repId, attributeValueCondition, storageFiles);
                    }

                case EnumQueryAttributeType.Date:
                    {
                        Func<long, bool> timestampCondition = FieldConditionBuilder.BuildDateCondition(predicate);
                        return new FindByAttributeDate(timestampCondition);
                    }

                case EnumQueryAttributeType.Id:
                    {
                        Func<int, bool> attrIdCondition = FieldConditionBuilder.BuildIntCondition(predicate);
                        return new FindByAttributeIdCondition(attrIdCondition);
                    }

                case EnumQueryAttributeType.Guid:
                    {
                        Func<Guid, bool> guidCondition = FieldConditionBuilder.BuildGuidCondition(predicate);
                        return new FindByAttributeGuidCondition(guidCondition);
                    }

                case EnumQueryAttributeType.Comment:
                    {
                        Func<string, bool> commentCondition = FieldConditionBuilder.BuildStringCondition(predicate);
                        return new FindByAttributeComment(commentCondition, commentFinder);
                    }

                case EnumQueryAttributeType.Owner:
                    {
                        Func<string, bool> ownerNameCondition = FieldConditionBuilder.BuildStringCondition(predicate);
                        return FindByAttributeOwner.Build(orgId, repId, ownerNameCondition, storageFiles);
                    }

                // These replication cases differ in how they reach the logs. The log id and log
                // date cases query the replication logs directly. The three source cases below
                // first find replication sources, then query the logs with the source ids found.
                case EnumQueryAttributeType.ObjReplicationLogId:
                   {
                        Func<int, bool> replicationLogIdCondition = FieldConditionBuilder.BuildIntCondition(predicate);
                        return FindByAttributeReplicationLogId.Build(orgId, repId, replicationLogIdCondition, storageFiles);
                    }

                case EnumQueryAttributeType.ObjReplicationSourceDate:
                    {
                        Func<long, bool> replicationLogDateCondition = FieldConditionBuilder.BuildDateCondition(predicate);
                        return FindByAttributeReplicationLogDate.Build(orgId, repId, replicationLogDateCondition, storageFiles);
                    }

                case EnumQueryAttributeType.ObjReplicationSourceId:
                    {
                        Func<int, bool> sourceIdCondition = FieldConditionBuilder.BuildIntCondition(predicate);
                        return FindByAttributeReplicationSourceId.Build(orgId, repId, sourceIdCondition, storageFiles);
                    }

                case EnumQueryAttributeType.ObjReplicationSourceRepository:
                    {
                        Func<string, bool> repositoryNameCondition = FieldConditionBuilder.BuildStringCondition(predicate);
                        return FindByAttributeReplicationSourceRepository.Build(orgId, repId, repositoryNameCondition, storageFiles);
                    }

                case EnumQueryAttributeType.ObjReplicationSourceServer:
                    {
                        Func<string, bool> serverCondition = FieldConditionBuilder.BuildStringCondition(predicate);
                        return FindByAttributeReplicationSourceServer.Build(orgId, repId, serverCondition, storageFiles);
                    }
            }

            throw new NotSupportedException(string.Format(
                "The condition {0} is not supported yet.", predicate.FieldType));
        }
    }

    /// <summary>
    /// Applies the predicate's Guid test to the Guid that AttributeRow.GetGuid reads from the row.
    /// </summary>
    internal class FindByAttributeGuidCondition : IFindCondition<AttributeRow>
    {
        internal FindByAttributeGuidCondition(Func<Guid, bool> guidCondition)
        {
            mGuidCondition = guidCondition;
        }

        bool IFindCondition<AttributeRow>.Matches(ref AttributeRow current)
        {
            return mGuidCondition(AttributeRow.GetGuid(ref current));
        }

        Func<Guid, bool> mGuidCondition;
    }

    internal class FindByAttributeIdCondition : IFindCondition<AttributeRow>
    {
        internal FindByAttributeIdCondition(Func<int, bool> attrIdCondition)
        {
            mAttrIdCondition = attrIdCondition;
        }

        bool IFindCondition<AttributeRow>.Matches(ref AttributeRow current)
        {
            return mAttrIdCondition(current.Id);
        }

        Func<int, bool> mAttrIdCondition;
    }

    /// <summary>
    /// Matches by offset, not by text. mNameOffsets holds the offsets the builder got from
    /// NameReader.ReadOffsets, so checking a row is one hash lookup and no name is read.
    /// </summary>
    internal class FindByAttributeNameCondition : IFindCondition<AttributeRow>
    {
        internal FindByAttributeNameCondition(HashSet<long> nameOffsets)
        {
            mNameOffsets = nameOffsets;
        }

        bool IFindCondition<AttributeRow>.Matches(ref AttributeRow current)
        {
            return mNameOffsets.Contains(current.NameOffset);
        }

        HashSet<long> mNameOffsets;
    }

    /// <summary>
    /// Public, unlike its neighbours. It matches exactly one id, whereas FindByAttributeIdCondition
    /// takes any int test.
    /// </summary>
    public class FindByAttributeId : IFindCondition<AttributeRow>
    {
        public FindByAttributeId(int attributeId)
        {
            mTargetId = attributeId;
        }

        bool IFindCondition<AttributeRow>.Matches(ref AttributeRow current)
        {
            return (current.Id == mTargetId);
        }

        int mTargetId;
    }

    /// <summary>
    /// Compares text rather than offsets. Each Matches call reads the name stored at the row's
    /// NameOffset through mNamesReader and compares it using ordinal, case-sensitive string
    /// equality, so every tested row costs one read.
    /// </summary>
    internal class FindByAttributeName : IFindCondition<AttributeRow>
    {
        internal FindByAttributeName(string name, Codice.CM.Common.Serialization.PlasticBinaryReader namesReader)
        {
            mTargetName = name;
            mNamesReader = namesReader;
        }

        bool IFindCondition<AttributeRow>.Matches(ref AttributeRow current)
        {
            return (mTargetName == NameReader.ReadName(current.NameOffset, mNamesReader));
        }

        string mTargetName;
        Codice.CM.Common.Serialization.PlasticBinaryReader mNamesReader;
    }

    internal class FindByAttributeIds : IFindCondition<AttributeRow>
    {
        /// <summary>
        /// Copies the list into a new HashSet, so duplicate ids collapse and later changes to the
        /// list are not seen.
        /// </summary>
        internal FindByAttributeIds(List<int> attributeIds) :
            this(new HashSet<int>(attributeIds))
        {
        }

        /// <summary>
        /// Keeps a reference to the given set, not a copy. The Build methods in this file pass in
        /// sets they have just created.
        /// </summary>
        internal FindByAttributeIds(HashSet<int> attributeIds)
        {
            mTargetIds = attributeIds;
        }

        bool IFindCondition<AttributeRow>.Matches(ref AttributeRow current)
        {
            return mTargetIds.Contains(current.Id);
        }

        HashSet<int> mTargetIds;
    }

    internal class FindByAttributeDate : IFindCondition<AttributeRow>
    {
        internal FindByAttributeDate(Func<long, bool> dateCondition)
        {
            mDateCondition = dateCondition;
        }

        bool IFindCondition<AttributeRow>.Matches(ref AttributeRow current)
        {
            // Date predicates are checked against the row's Timestamp as a long, the form
            // BuildDateCondition produces.
            return mDateCondition(current.Timestamp);
        }

        Func<long, bool> mDateCondition;
    }

    internal static class FindByAttributeSource
    {
        internal static IFindCondition<AttributeRow> Build(
            uint orgId, RepId repId, Func<int, bool> sourceIdCondition, StorageFiles storageFiles)
        {
            // Reads from the realizations file every realization whose source id passes the test.
            List<AttributeRealizationRow> attrReals =
                AttributeRealizationReader.Read(
                    new FindByAttributeRealizationSourceCondition(sourceIdCondition),
                    storageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId));

            // The set keeps each attribute once, even when it has several matching realizations.
            // For example, realizations (attribute 3, source 10), (attribute 3, source 12) and
            // (attribute 7, source 10) under the test source == 10 give {3, 7}.
            HashSet<int> objIds = new HashSet<int>();
            foreach (AttributeRealizationRow attrReal in attrReals)
            {
                objIds.Add(attrReal.AttributeId);
            }

            return new FindByAttributeIds(objIds);
        }
    }

    internal static class FindByAttributeValue
    {
        internal static IFindCondition<AttributeRow> Build(
            uint orgId, RepId repId, Func<string, bool> attributeValueCondition, StorageFiles storageFiles)
        {
            // AttributeRealizationQuery resolves the value test into a set of attribute ids. An
            // attribute row then matches only if its Id is in that set, and no value is read per
            // row.
            HashSet<int> objIds =
                AttributeRealizationQuery.FindAttributeIdsWithAttributeValue(
                    orgId, repId, attributeValueCondition, storageFiles);

            return new FindByAttributeIds(objIds);
        }
    }

    internal static class FindByAttributeReplicationLogId
    {
        internal static IFindCondition<AttributeRow> Build(
            uint orgId, RepId repId, Func<int, bool> replicationLogIdCondition, StorageFiles storageFiles)
        {
            // The object ids returned for the log id test are compared directly against attribute
            // row Ids.
            HashSet<int> objIds =
                ReplicationLogQuery.FindObjectIdsForReplicationLogIdCondition(
                    orgId, repId, replicationLogIdCondition, storageFiles);

            return new FindByAttributeIds(objIds);
        }
    }

    internal static class FindByAttributeReplicationLogDate
    {
        internal static IFindCondition<AttributeRow> Build(
            uint orgId, RepId repId, Func<long, bool> replicationLogDateCondition, StorageFiles storageFiles)
        {
            HashSet<int> objIds =
                ReplicationLogQuery.FindObjectIdsForReplicationLogDateCondition(
                    orgId, repId, replicationLogDateCondition, storageFiles);

            return new FindByAttributeIds(objIds);
        }
    }

    internal static class FindByAttributeReplicationSourceRepository
    {
        internal static IFindCondition<AttributeRow> Build(
                  uint orgId, RepId repId, Func<string, bool> repositoryNameCondition, StorageFiles storageFiles)
        {
            // Resolution takes two steps. First it finds the ids of replication sources whose
            // repository name passes the test. Then it collects the object ids from replication
            // logs selected by FindByReplicationLogReplicationSourceIds with that set. An
            // attribute matches when its Id is among those object ids.
            HashSet<int> replicationSourceIds =
                ReplicationSourceQuery.FindReplicationSourceIds(
                    orgId, repId, new FindByReplicationSourceRepositoryName(repositoryNameCondition), storageFiles);

            HashSet<int> objIds =
                ReplicationLogQuery.FindObjectIdsForReplicationLogCondition(
                    orgId, repId, new FindByReplicationLogReplicationSourceIds(replicationSourceIds), storageFiles);

            return new FindByAttributeIds(objIds);
        }
    }

    internal static class FindByAttributeReplicationSourceServer
    {
        internal static IFindCondition<AttributeRow> Build(
                  uint orgId, RepId repId, Func<string, bool> serverCondition, StorageFiles storageFiles)
        {
            // Same two steps as the repository case, but the source rows are chosen by server
            // instead of repository name.
            HashSet<int> replicationSourceIds =
                ReplicationSourceQuery.FindReplicationSourceIds(
                    orgId, repId, new FindByReplicationSourceServer(serverCondition), storageFiles);

            HashSet<int> objIds =
                ReplicationLogQuery.FindObjectIdsForReplicationLogCondition(
                    orgId, repId, new FindByReplicationLogReplicationSourceIds(replicationSourceIds), storageFiles);

            return new FindByAttributeIds(objIds);
        }
    }

    internal static class FindByAttributeReplicationSourceId
    {
        internal static IFindCondition<AttributeRow> Build(
                  uint orgId, RepId repId, Func<int, bool> sourceIdContidion, StorageFiles storageFiles)
        {
            // Same two steps again, with source rows chosen by a test on their own id.
            HashSet<int> replicationSourceIds =
                ReplicationSourceQuery.FindReplicationSourceIds(
                    orgId, repId, new FindByReplicationSourceId(sourceIdContidion), storageFiles);

            HashSet<int> objIds =
                ReplicationLogQuery.FindObjectIdsForReplicationLogCondition(
                    orgId, repId, new FindByReplicationLogReplicationSourceIds(replicationSourceIds), storageFiles);

            return new FindByAttributeIds(objIds);
        }
    }

    internal class FindByAttributeComment : IFindCondition<AttributeRow>
    {
        internal FindByAttributeComment(Func<string, bool> commentCondition, CommentFinder commentFinder)
        {
            mCommentCondition = commentCondition;
            mCommentFinder = commentFinder;
        }

        bool IFindCondition<AttributeRow>.Matches(ref AttributeRow current)
        {
            // Fetches the comment for the row's Id from the CommentFinder on every call, then
            // applies the string test to it, so each tested row costs one lookup.
            string comment = mCommentFinder.GetComment(current.Id);
            return mCommentCondition(comment);
        }

        Func<string, bool> mCommentCondition;
        CommentFinder mCommentFinder;
    }

    internal class FindByAttributeOwner : IFindCondition<AttributeRow>
    {
        /// <summary>
        /// Resolves owner names to seid ids once through SeidQuery. The constructor is private, so
        /// instances are created only here.
        /// </summary>
        internal static IFindCondition<AttributeRow> Build(
            uint orgId, RepId repId, Func<string, bool> ownerNameCondition, StorageFiles storageFiles)
        {
            HashSet<int> ownerSeidIds = SeidQuery.FindRepositorySeidIdsForName(
                orgId, repId, ownerNameCondition, storageFiles);
            return new FindByAttributeOwner(ownerSeidIds);
        }

        bool IFindCondition<AttributeRow>.Matches(ref AttributeRow current)
        {
            // A row matches when its OwnerId is one of the seid ids found for the name test.
            return mOwnerIds.Contains(current.OwnerId);
        }

        FindByAttributeOwner(HashSet<int> ownerIds)
        {
            mOwnerIds = ownerIds;
        }

        HashSet<int> mOwnerIds;
    }
}
