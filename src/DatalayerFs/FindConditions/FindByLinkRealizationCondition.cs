/*
 * Conditions that select link realization rows, whose fields include an Id, a timestamp, a guid, a
 * source id, a destination id and a link id. The builder maps a query predicate to one of the
 * delegate-based conditions at the end of the file, or to an owner condition built from storage
 * files. The other conditions hold fixed targets given by callers. These targets are single ids,
 * id sets, a link id combined with a date or an object set, or combinations of source and
 * destination. Every condition defined here tests only fields of the current row against targets
 * stored at construction.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal static class LinkRealizationFindConditionBuilder
    {
        internal static IFindCondition<LinkRealizationRow> BuildFromPredicate(
            uint orgId,
            RepId repId,
            Predicate predicate,
            StorageFiles storageFiles)
        {
            // Each case turns the predicate into a typed delegate. There is no comment case,
            // unlike the link builder, so comment predicates reach the exception below.
            switch (predicate.FieldType)
            {
                case EnumQueryAttributeType.Date:
                    return new FindByLinkRealizationDateCondition(
                        FieldConditionBuilder.BuildDateCondition(predicate));
                case EnumQueryAttributeType.Id:
                    return new FindByLinkRealizationIdCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));
                case EnumQueryAttributeType.Guid:
                    return new FindByLinkRealizationGuidCondition(
                        FieldConditionBuilder.BuildGuidCondition(predicate));
                case EnumQueryAttributeType.LinkSrcObj:
                    return new FindByLinkRealizationSrcCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));
                case EnumQueryAttributeType.LinkDstObj:
                    return new FindByLinkRealizationDstCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));
                case EnumQueryAttributeType.LinkType:
                    // The link type is held in the row's LinkId field, so the int condition is
                    // applied to LinkId.
                    return new FindByLinkRealizationLinkIdCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));
                case EnumQueryAttributeType.Owner:
                    return FindByLinkRealizationOwner.Build(orgId, repId,
                        FieldConditionBuilder.BuildStringCondition(predicate), storageFiles);
            }

            throw new NotSupportedException(string.Format("The condition {0} is not supported yet.",
                predicate.FieldType));
        }
    }

    public class FindByLinkRealizationId : IFindCondition<LinkRealizationRow>
    {
        private int mTargetId;

        public FindByLinkRealizationId(int objId)
        {
            mTargetId = objId;
        }

        bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
        {
            // Compares only the row's own Id, not its source or destination.
            return current.Id == mTargetId;
        }
    }

    internal class FindByLinkRealizationIds : IFindCondition<LinkRealizationRow>
    {
        private HashSet<int> mTargetIds;

        /// <summary>
        /// Copies the list into a set, so duplicates collapse.
        /// </summary>
        internal FindByLinkRealizationIds(List<int> linkIds)
            : this(new HashSet<int>(linkIds))
        {
        }

        /// <summary>
        /// Keeps the caller's set without copying it.
        /// </summary>
        internal FindByLinkRealizationIds(HashSet<int> linkIds)
        {
            mTargetIds = linkIds;
        }

        bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
        {
            return mTargetIds.Contains(current.Id);
        }
    }

    internal class FindByLinkRealizationSrcIds : IFindCondition<LinkRealizationRow>
    {
        private HashSet<int> mTargetSrcIds;

        internal FindByLinkRealizationSrcIds(HashSet<int> srcIds)
        {
            // Copies the given set, so later changes to the caller's set do not alter matching;
            // FindByLinkRealizationIds keeps its set instead.
            mTargetSrcIds = new HashSet<int>(srcIds);
        }

        bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
        {
            return mTargetSrcIds.Contains(current.SrcId);
        }
    }

    internal class FindByLinkRealizationDstIds : IFindCondition<LinkRealizationRow>
    {
        private HashSet<int> mTargetDstIds;

        internal FindByLinkRealizationDstIds(HashSet<int> dstIds)
        {
            // Also copies its input set.
            mTargetDstIds = new HashSet<int>(dstIds);
        }

        bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
        {
            return mTargetDstIds.Contains(current.DstId);
        }
    }

    internal class FindByLinkRealizationIdsOrSrcIds : IFindCondition<LinkRealizationRow>
    {
        private HashSet<int> mTargetLinkIds;
        private HashSet<int> mTargetSourceIds;

        internal FindByLinkRealizationIdsOrSrcIds(
            List<long> linkIds,
            List<long> srcIds)
        {
            // Ids arrive as longs and are narrowed to int to compare with the row's Id and SrcId;
            // duplicates collapse in the sets.
            mTargetLinkIds = new HashSet<int>();
            mTargetSourceIds = new HashSet<int>();

            foreach (long linkId in linkIds)
            {
                int linkIdInt = (int) linkId;
                mTargetLinkIds.Add(linkIdInt);
            }

            foreach (long srcId in srcIds)
            {
                int srcIdInt = (int) srcId;
                mTargetSourceIds.Add(srcIdInt);
            }
        }

        bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
        {
            // A row matches when its own Id is listed or its SrcId is a listed source. With link
            // ids [5] and source ids [9], a row with Id 5 and SrcId 1 matches, and so does one
            // with Id 7 and SrcId 9. A row with Id 7 and SrcId 1 does not match.
            return mTargetLinkIds.Contains(current.Id) || mTargetSourceIds.Contains(current.SrcId);
        }
    }

    internal class FindByLinkRealizationType : IFindCondition<LinkRealizationRow>
    {
        private int mTargetTypeId;

        internal FindByLinkRealizationType(int typeId)
        {
            mTargetTypeId = typeId;
        }

        bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
        {
            // The target type is compared with LinkId, the field that holds the link type.
            return current.LinkId == mTargetTypeId;
        }
    }

    internal class FindByLinkRealizationTypeAndNewerThanDate : IFindCondition<LinkRealizationRow>
    {
        private int mTargetLinkId;
        private long mTargetTimestamp;

        internal FindByLinkRealizationTypeAndNewerThanDate(int linkType, DateTime from)
        {
            mTargetLinkId = linkType;
            // The start date is stored as ticks, so each row test compares two longs. The bound is
            // inclusive, so a row stamped exactly at from matches.
            mTargetTimestamp = from.Ticks;
        }

        bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
        {
            // Both the link type and the date bound must hold.
            return current.LinkId == mTargetLinkId && current.Timestamp >= mTargetTimestamp;
        }
    }

    internal class FindByLinkRealizationDateInterval : IFindCondition<LinkRealizationRow>
    {
        private long mTargetStartDate;
        private long mTargetEndDate;

        internal FindByLinkRealizationDateInterval(DateTime start, DateTime end)
        {
            // Both ends are stored as ticks and both are inclusive. If start is later than end, no
            // row can match.
            mTargetStartDate = start.Ticks;
            mTargetEndDate = end.Ticks;
        }

        bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
        {
            return current.Timestamp >= mTargetStartDate && current.Timestamp <= mTargetEndDate;
        }
    }

    internal class FindByLinkRealizationSrcAndDst : IFindCondition<LinkRealizationRow>
    {
        private int mTargetSrcId;
        private int mTargetDstId;
        private int mTargetLinkId;

        internal FindByLinkRealizationSrcAndDst(int srcId, int dstId, int linkId)
        {
            mTargetSrcId = srcId;
            mTargetDstId = dstId;
            mTargetLinkId = linkId;
        }

        bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
        {
            // Source, destination and link id must all be equal.
            return current.SrcId == mTargetSrcId &&
                current.DstId == mTargetDstId &&
                current.LinkId == mTargetLinkId;
        }
    }

    internal class FindByLinkRealizationSrcOrDst : IFindCondition<LinkRealizationRow>
    {
        private int mTargetObjId;

        internal FindByLinkRealizationSrcOrDst(int objId)
        {
            mTargetObjId = objId;
        }

        bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
        {
            // Matches when the object is at either end of the realization, whatever the link type.
            return current.SrcId == mTargetObjId || current.DstId == mTargetObjId;
        }
    }

    internal class FindByLinkRealizationSrcId : IFindCondition<LinkRealizationRow>
    {
        private int mTargetSrcId;

        internal FindByLinkRealizationSrcId(int srcId)
        {
            mTargetSrcId = srcId;
        }

        bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
        {
            return current.SrcId == mTargetSrcId;
        }
    }

    internal class FindByLinkRealizationDst : IFindCondition<LinkRealizationRow>
    {
        private int mTargetDstId;
        private int mTargetLinkId;

        internal FindByLinkRealizationDst(int dstId, int linkId)
        {
            mTargetDstId = dstId;
            mTargetLinkId = linkId;
        }

        bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
        {
            // The source id is not checked; only the destination and the link id must agree.
            return current.DstId == mTargetDstId && current.LinkId == mTargetLinkId;
        }
    }

    internal class FindByLinkRealizationTypeAndObjectsInBranch : IFindCondition<LinkRealizationRow>
    {
        private int mTargetLinkId;
        private HashSet<int> mTargetObjIds;

        internal FindByLinkRealizationTypeAndObjectsInBranch(int linkId, HashSet<int> objIds)
        {
            mTargetLinkId = linkId;
            // The set is stored without copying, as in the destination variant below.
            mTargetObjIds = objIds;
        }

        bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
        {
            // Both ends must be in the set, not just one, along with the link id. With the set {1,
            // 2}, a realization from 1 to 2 matches, but one from 1 to 3 does not.
            return current.LinkId == mTargetLinkId &&
                mTargetObjIds.Contains(current.SrcId) && mTargetObjIds.Contains(current.DstId);
        }
    }

    internal class FindByLinkRealizationTypeAndDestination : IFindCondition<LinkRealizationRow>
    {
        private int mTargetLinkId;
        private HashSet<int> mTargetObjIds;

        internal FindByLinkRealizationTypeAndDestination(int linkId, HashSet<int> objIds)
        {
            mTargetLinkId = linkId;
            mTargetObjIds = objIds;
        }

        bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
        {
            // Only the destination must be in the set; the source can be any object.
            return current.LinkId == mTargetLinkId &&
                mTargetObjIds.Contains(current.DstId);
        }
    }

    internal class FindByLinkRealizationObjects : IFindCondition<LinkRealizationRow>
    {
        private HashSet<int> mTargetObjIds;

        internal FindByLinkRealizationObjects(List<int> objIds)
        {
            // Copies the list into a set, so each row test is a hash lookup.
            mTargetObjIds = new HashSet<int>(objIds);
        }

        bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
        {
            // Either end being in the set is enough.
            return mTargetObjIds.Contains(current.SrcId) ||
                mTargetObjIds.Contains(current.DstId);
        }
    }

    internal class FindByLinkRealizationDateCondition : IFindCondition<LinkRealizationRow>
    {
        private Func<long, bool> mCondition;

        internal FindByLinkRealizationDateCondition(Func<long, bool> condition)
        {
            mCondition = condition;
        }

        bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
        {
            // The date delegate receives the same Timestamp field that the tick-based conditions
            // above compare against.
            return mCondition(current.Timestamp);
        }
    }

    internal class FindByLinkRealizationIdCondition : IFindCondition<LinkRealizationRow>
    {
        private Func<int, bool> mCondition;

        internal FindByLinkRealizationIdCondition(Func<int, bool> condition)
        {
            mCondition = condition;
        }

        bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
        {
            return mCondition(current.Id);
        }
    }

    internal class FindByLinkRealizationGuidCondition : IFindCondition<LinkRealizationRow>
    {
        private Func<Guid, bool> mCondition;

        internal FindByLinkRealizationGuidCondition(Func<Guid, bool> condition)
        {
            mCondition = condition;
        }

        bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
        {
            // The guid is taken from the row by LinkRealizationRow.GetGuid and passed to the
            // delegate.
            return mCondition(LinkRealizationRow.GetGuid(ref current));
        }
    }

    internal class FindByLinkRealizationSrcCondition : IFindCondition<LinkRealizationRow>
    {
        private Func<int, bool> mCondition;

        internal FindByLinkRealizationSrcCondition(Func<int, bool> condition)
        {
            mCondition = condition;
        }

        bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
        {
            // Used by the builder for source predicates and by the link source lookup, which turns
            // matching realizations into link ids.
            return mCondition(current.SrcId);
        }
    }

    internal class FindByLinkRealizationDstCondition : IFindCondition<LinkRealizationRow>
    {
        private Func<int, bool> mCondition;

        internal FindByLinkRealizationDstCondition(Func<int, bool> condition)
        {
            mCondition = condition;
        }

        bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
        {
            // Used by the builder for destination predicates and by the link destination lookup.
            return mCondition(current.DstId);
        }
    }
}
