/*
 * Turns a query predicate on links into a condition that a scan calls once per link row. The
 * builder picks a condition by field type. Date, guid, id and comment conditions test the row
 * itself. Name, source, destination and owner conditions first read storage files to gather
 * matching name offsets, link ids or owner ids, so each row test becomes a set lookup. Source and
 * destination are resolved through link realization rows, and their matching link ids form the
 * set. Fixed-value conditions for one id, a list of ids or an exact name are also defined here.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;

namespace DatalayerFs.FindConditions
{
    internal static class LinkFindConditionBuilder
    {
        internal static IFindCondition<LinkRow> BuildFromPredicate(
            uint orgId,
            RepId repId,
            Predicate predicate,
            CommentFinder commentFinder,
            StorageFiles storageFiles)
        {
            // Each case turns the predicate into a typed delegate with FieldConditionBuilder. Any
            // field type without a case falls through to the exception below.
            switch (predicate.FieldType)
            {
                case EnumQueryAttributeType.Date:
                    return new FindByLinkDateCondition(
                        FieldConditionBuilder.BuildDateCondition(predicate));
                case EnumQueryAttributeType.Guid:
                    return new FindByLinkGuidCondition(
                        FieldConditionBuilder.BuildGuidCondition(predicate));
                case EnumQueryAttributeType.Id:
                    return new FindByLinkIdCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));
                case EnumQueryAttributeType.LinkEntityDestination:
                    return FindByLinkDestination.Build(orgId, repId,
                        FieldConditionBuilder.BuildIntCondition(predicate), storageFiles);
                case EnumQueryAttributeType.LinkEntityName:
                    return FindByLinkNameCondition.Build(orgId, repId,
                        FieldConditionBuilder.BuildStringCondition(predicate), storageFiles);
                case EnumQueryAttributeType.LinkEntitySource:
                    return FindByLinkSource.Build(orgId, repId,
                        FieldConditionBuilder.BuildIntCondition(predicate), storageFiles);
                case EnumQueryAttributeType.Comment:
                    return new FindByLinkComment(
                        FieldConditionBuilder.BuildStringCondition(predicate),
                        commentFinder);
                case EnumQueryAttributeType.Owner:
                    return FindByLinkOwner.Build(orgId, repId,
                        FieldConditionBuilder.BuildStringCondition(predicate), storageFiles);
            }

            // Reached for any field type without a case above; the message names that field type.
            throw new NotSupportedException(string.Format("The condition {0} is not supported yet.",
                predicate.FieldType));
        }
    }

    internal class FindByLinkId : IFindCondition<LinkRow>
    {
        private int mTargetLinkId;

        internal FindByLinkId(int linkId)
        {
            mTargetLinkId = linkId;
        }

        bool IFindCondition<LinkRow>.Matches(ref LinkRow current)
        {
            return current.Id == mTargetLinkId;
        }
    }

    internal class FindByLinkIds : IFindCondition<LinkRow>
    {
        private HashSet<int> mTargetLinkIds;

        /// <summary>
        /// Copies the list into a new set, so duplicates collapse and later edits to the list have
        /// no effect.
        /// </summary>
        internal FindByLinkIds(List<int> linkIds)
            : this(new HashSet<int>(linkIds))
        {
        }

        /// <summary>
        /// This overload keeps the caller's set itself, without copying.
        /// </summary>
        internal FindByLinkIds(HashSet<int> linkIds)
        {
            mTargetLinkIds = linkIds;
        }

        bool IFindCondition<LinkRow>.Matches(ref LinkRow current)
        {
            return mTargetLinkIds.Contains(current.Id);
        }
    }

    internal class FindByLinkName : IFindCondition<LinkRow>
    {
        private string mTargetName;
        private PlasticBinaryReader mNamesReader;

        internal FindByLinkName(string linkName, PlasticBinaryReader namesReader)
        {
            mTargetName = linkName;
            mNamesReader = namesReader;
        }

        bool IFindCondition<LinkRow>.Matches(ref LinkRow current)
        {
            // Reads the name stored at the row's offset on every call and compares it with the
            // target using ordinal, case-sensitive string equality.
            return mTargetName == NameReader.ReadName(current.NameOffset, mNamesReader);
        }
    }

    internal class FindByLinkIdCondition : IFindCondition<LinkRow>
    {
        private Func<int, bool> mCondition;

        internal FindByLinkIdCondition(Func<int, bool> condition)
        {
            mCondition = condition;
        }

        bool IFindCondition<LinkRow>.Matches(ref LinkRow current)
        {
            return mCondition(current.Id);
        }
    }

    internal class FindByLinkDateCondition : IFindCondition<LinkRow>
    {
        private Func<long, bool> mCondition;

        internal FindByLinkDateCondition(Func<long, bool> condition)
        {
            mCondition = condition;
        }

        bool IFindCondition<LinkRow>.Matches(ref LinkRow current)
        {
            // The date delegate receives the row's raw Timestamp value.
            return mCondition(current.Timestamp);
        }
    }

    internal class FindByLinkGuidCondition : IFindCondition<LinkRow>
    {
        private Func<Guid, bool> mCondition;

        internal FindByLinkGuidCondition(Func<Guid, bool> condition)
        {
            mCondition = condition;
        }

        bool IFindCondition<LinkRow>.Matches(ref LinkRow current)
        {
            // The guid is taken from the row by LinkRow.GetGuid and then passed to the delegate.
            return mCondition(LinkRow.GetGuid(ref current));
        }
    }

    internal class FindByLinkNameCondition : IFindCondition<LinkRow>
    {
        private HashSet<long> mNameOffsets;

        private FindByLinkNameCondition(HashSet<long> nameOffsets)
        {
            mNameOffsets = nameOffsets;
        }

        internal static FindByLinkNameCondition Build(
            uint orgId,
            RepId repId,
            Func<string, bool> linkNameCondition,
            StorageFiles storageFiles)
        {
            // Scans the repository's link names file once and keeps the offsets of the names that
            // satisfy the condition, so no name is read per row. For example, if only the name at
            // offset 40 satisfies the condition, the set is {40} and only rows with NameOffset 40
            // match.
            HashSet<long> foundNameOffsets = NameReader.ReadOffsets(
                linkNameCondition,
                storageFiles.GetRepositoryLinkNamesFile(orgId, repId));

            return new FindByLinkNameCondition(foundNameOffsets);
        }

        bool IFindCondition<LinkRow>.Matches(ref LinkRow current)
        {
            // Rows are matched by NameOffset alone.
            return mNameOffsets.Contains(current.NameOffset);
        }
    }

    internal static class FindByLinkDestination
    {
        internal static IFindCondition<LinkRow> Build(
            uint orgId,
            RepId repId,
            Func<int, bool> linkRealizationDstIdCondition,
            StorageFiles storageFiles)
        {
            // The destination condition is applied to link realization rows. The link ids the
            // query returns for those rows become the set that link rows are matched against.
            return new FindByLinkIds(DataQueries.LinkQuery.FindLinkIdsFromLinkRealizationCondition(
                orgId,
                repId,
                new FindByLinkRealizationDstCondition(linkRealizationDstIdCondition),
                storageFiles));
        }
    }

    internal static class FindByLinkSource
    {
        internal static IFindCondition<LinkRow> Build(
            uint orgId,
            RepId repId,
            Func<int, bool> linkRealizationSrcIdCondition,
            StorageFiles storageFiles)
        {
            // Mirrors the destination builder but tests the realization's source id.
            return new FindByLinkIds(DataQueries.LinkQuery.FindLinkIdsFromLinkRealizationCondition(
                orgId,
                repId,
                new FindByLinkRealizationSrcCondition(linkRealizationSrcIdCondition),
                storageFiles));
        }
    }

    internal class FindByLinkComment : IFindCondition<LinkRow>
    {
        private Func<string, bool> mCommentCondition;
        private CommentFinder mCommentFinder;

        internal FindByLinkComment(Func<string, bool> commentCondition, CommentFinder commentFinder)
        {
            mCommentCondition = commentCondition;
            mCommentFinder = commentFinder;
        }

        bool IFindCondition<LinkRow>.Matches(ref LinkRow current)
        {
            // Looks up the comment by the link's Id for every row tested.
            return mCommentCondition(mCommentFinder.GetComment(current.Id));
        }
    }

    internal class FindByLinkOwner : IFindCondition<LinkRow>
    {
        private HashSet<int> mOwnerIds;

        private FindByLinkOwner(HashSet<int> ownerIds)
        {
            mOwnerIds = ownerIds;
        }

        internal static IFindCondition<LinkRow> Build(
            uint orgId,
            RepId repId,
            Func<string, bool> ownerNameCondition,
            StorageFiles storageFiles)
        {
            // The owner name condition is resolved once into seid ids, and link rows then match on
            // OwnerId.
            return new FindByLinkOwner(
                SeidQuery.FindRepositorySeidIdsForName(orgId, repId, ownerNameCondition, storageFiles));
        }

        bool IFindCondition<LinkRow>.Matches(ref LinkRow current)
        {
            return mOwnerIds.Contains(current.OwnerId);
        }
    }
}
