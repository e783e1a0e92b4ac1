/*
 * Turns one query predicate about moved items into a condition over MoveRealizationRow, and holds
 * the row-level conditions that the removed-items builder shares. Moves and removes are stored as
 * the same row type. A row whose DstRevId equals that of MoveRealizationRow.Empty is a remove, and
 * any other row is a move. AddMoveRealizationCondition adds the move test to whatever condition
 * was built. Branch, changeset and owner predicates are resolved into id sets through the query
 * classes while the condition is built. The remaining predicates wrap a function from
 * FieldConditionBuilder that is called on one field of each row.
 */
using System;
using Codice.CM.Common;
using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal static class MovedFindConditionBuilder
    {
        internal static IFindCondition<MoveRealizationRow> BuildFromPredicate(
            uint orgId,
            RepId repId,
            Predicate predicate,
            StorageFiles storageFiles)
        {
            // The caller must still apply AddMoveRealizationCondition, because these conditions
            // alone also match remove rows.
            switch (predicate.FieldType)
            {
                case EnumQueryAttributeType.Date:
                    return new FindByMoveRealizationDateCondition(
                    FieldConditionBuilder.BuildDateCondition(predicate));

                // Branch and changeset cases resolve revision ids up front; the DirRev cases below
                // instead test the row's revision id directly with the integer condition.
                case EnumQueryAttributeType.MoveDstBranch:
                    return FindByMoveRealizationDstBranch.Build(orgId, repId,
                        FieldConditionBuilder.BuildIntCondition(predicate), storageFiles);

                case EnumQueryAttributeType.MoveDstChangeset:
                    return FindByMoveRealizationDstChangeset.Build(orgId, repId,
                        FieldConditionBuilder.BuildIntCondition(predicate), storageFiles);

                case EnumQueryAttributeType.MoveDstDirRev:
                    return new FindByMoveRealizationDstRev(
                        FieldConditionBuilder.BuildIntCondition(predicate));

                case EnumQueryAttributeType.MoveSrcBranch:
                    return FindByMoveRealizationSrcBranch.Build(orgId, repId,
                        FieldConditionBuilder.BuildIntCondition(predicate), storageFiles);

                case EnumQueryAttributeType.MoveSrcChangeset:
                    return FindByMoveRealizationSrcChangeset.Build(orgId, repId,
                        FieldConditionBuilder.BuildIntCondition(predicate), storageFiles);

                case EnumQueryAttributeType.MoveSrcDirRev:
                    return new FindByMoveRealizationSrcRev(
                        FieldConditionBuilder.BuildIntCondition(predicate));

                // Both item attributes are treated the same way, as an integer condition on the
                // row's ItemId.
                case EnumQueryAttributeType.RevisionItem:
                case EnumQueryAttributeType.RevisionItemId:
                    return new FindByMoveRealizationItemId(
                        FieldConditionBuilder.BuildIntCondition(predicate));

                case EnumQueryAttributeType.Owner:
                    return FindByMoveRealizationOwner.Build(orgId, repId,
                        FieldConditionBuilder.BuildStringCondition(predicate), storageFiles);
            }

            // Unsupported field types, such as merge or replication attributes, throw
            // NotSupportedException naming the type.
            throw new NotSupportedException(
                string.Format("The condition {0} is not supported yet.",
                predicate.FieldType));
        }

        /// <summary>
        /// Combines the built condition with FindByMoveRealizationForMove, so that only rows with a
        /// real destination revision remain.
        /// </summary>
        internal static IFindCondition<MoveRealizationRow> AddMoveRealizationCondition(
            IFindCondition<MoveRealizationRow> findCondition)
        {
            return GenericConditionBuilder<MoveRealizationRow>.AddGlobalCondition(
                findCondition, new FindByMoveRealizationForMove());
        }
    }

    internal class FindByMoveRealizationForMove : IFindCondition<MoveRealizationRow>
    {
        bool IFindCondition<MoveRealizationRow>.Matches(ref MoveRealizationRow current)
        {
            // A move has a destination revision; rows holding the empty marker's DstRevId are
            // removes and are rejected here.
            return current.DstRevId != MoveRealizationRow.Empty.DstRevId;
        }
    }

    internal class FindByMoveRealizationForRemove : IFindCondition<MoveRealizationRow>
    {
        bool IFindCondition<MoveRealizationRow>.Matches(ref MoveRealizationRow current)
        {
            // The complement of FindByMoveRealizationForMove: only rows whose DstRevId equals the
            // empty marker's, which are removes, match.
            return current.DstRevId == MoveRealizationRow.Empty.DstRevId;
        }
    }

    /// <summary>
    /// Both bounds are inclusive and compared as DateTime ticks, so a row stamped exactly at start
    /// or end matches; if start is after end, no row matches.
    /// </summary>
    internal class FindByMoveRealizationDateInterval : IFindCondition<MoveRealizationRow>
    {
        internal FindByMoveRealizationDateInterval(DateTime start, DateTime end)
        {
            mTargetStartTimestamp = start.Ticks;
            mTargetEndTimestamp = end.Ticks;
        }

        bool IFindCondition<MoveRealizationRow>.Matches(ref MoveRealizationRow current)
        {
            return current.Timestamp >= mTargetStartTimestamp && current.Timestamp <= mTargetEndTimestamp;
        }

        readonly long mTargetStartTimestamp;
        readonly long mTargetEndTimestamp;
    }

    internal class FindByMoveRealizationSrcOrDstIds : IFindCondition<MoveRealizationRow>
    {
        internal FindByMoveRealizationSrcOrDstIds(System.Collections.Generic.HashSet<int> objIds)
        {
            mTargetIds = objIds;
        }

        bool IFindCondition<MoveRealizationRow>.Matches(ref MoveRealizationRow current)
        {
            // A row matches if either its source or its destination revision id is in the set; the
            // destination check also sees the empty marker value of remove rows.
            return mTargetIds.Contains(current.SrcRevId) || mTargetIds.Contains(current.DstRevId);
        }

        readonly System.Collections.Generic.HashSet<int> mTargetIds;
    }

    /// <summary>
    /// Applies a date function built by FieldConditionBuilder to the row's Timestamp, a long, so it
    /// compares directly without building a DateTime per row.
    /// </summary>
    internal class FindByMoveRealizationDateCondition : IFindCondition<MoveRealizationRow>
    {
        //For performance it's important not to allocate dictionaries here!
        internal FindByMoveRealizationDateCondition(Func<long, bool> condition)
        {
            mCondition = condition;
        }

        bool IFindCondition<MoveRealizationRow>.Matches(ref MoveRealizationRow current)
        {
            return mCondition(current.Timestamp);
        }

        readonly Func<long, bool> mCondition;
    }

    /// <summary>
    /// Tests the row's SrcRevId with an integer condition; used for the source directory revision
    /// attribute.
    /// </summary>
    internal class FindByMoveRealizationSrcRev : IFindCondition<MoveRealizationRow>
    {
        //For performance it's important not to allocate dictionaries here!
        internal FindByMoveRealizationSrcRev(Func<int, bool> condition)
        {
            mCondition = condition;
        }

        bool IFindCondition<MoveRealizationRow>.Matches(ref MoveRealizationRow current)
        {
            return mCondition(current.SrcRevId);
        }

        readonly Func<int, bool> mCondition;
    }

    /// <summary>
    /// Tests the row's DstRevId with an integer condition; used for the destination directory
    /// revision attribute.
    /// </summary>
    internal class FindByMoveRealizationDstRev : IFindCondition<MoveRealizationRow>
    {
        //For performance it's important not to allocate dictionaries here!
        internal FindByMoveRealizationDstRev(Func<int, bool> condition)
        {
            mCondition = condition;
        }

        bool IFindCondition<MoveRealizationRow>.Matches(ref MoveRealizationRow current)
        {
            return mCondition(current.DstRevId);
        }

        readonly Func<int, bool> mCondition;
    }

    /// <summary>
    /// Tests the row's ItemId with an integer condition.
    /// </summary>
    internal class FindByMoveRealizationItemId : IFindCondition<MoveRealizationRow>
    {
        //For performance it's important not to allocate dictionaries here!
        internal FindByMoveRealizationItemId(Func<int, bool> condition)
        {
            mCondition = condition;
        }

        bool IFindCondition<MoveRealizationRow>.Matches(ref MoveRealizationRow current)
        {
            return mCondition(current.ItemId);
        }

        readonly Func<int, bool> mCondition;
    }

    /// <summary>
    /// Matches by membership of SrcRevId in a precomputed set of revision ids; the set is stored as
    /// given.
    /// </summary>
    internal class FindByMoveRealizationSrcRevIds : IFindCondition<MoveRealizationRow>
    {
        //For performance it's important not to allocate dictionaries here!
        internal FindByMoveRealizationSrcRevIds(System.Collections.Generic.HashSet<int> srcRevIds)
        {
            mSrcRevIds = srcRevIds;
        }

        bool IFindCondition<MoveRealizationRow>.Matches(ref MoveRealizationRow current)
        {
            return mSrcRevIds.Contains(current.SrcRevId);
        }

        readonly System.Collections.Generic.HashSet<int> mSrcRevIds;
    }

    /// <summary>
    /// Matches by membership of DstRevId in a precomputed set of revision ids; the set is stored as
    /// given.
    /// </summary>
    internal class FindByMoveRealizationDstRevIds : IFindCondition<MoveRealizationRow>
    {
        //For performance it's important not to allocate dictionaries here!
        internal FindByMoveRealizationDstRevIds(System.Collections.Generic.HashSet<int> dstRevIds)
        {
            mDstRevIds = dstRevIds;
        }

        bool IFindCondition<MoveRealizationRow>.Matches(ref MoveRealizationRow current)
        {
            return mDstRevIds.Contains(current.DstRevId);
        }

        readonly System.Collections.Generic.HashSet<int> mDstRevIds;
    }

    internal static class FindByMoveRealizationSrcBranch
    {
        /// <summary>
        /// Finds every revision on branches matching brIdCondition, then keeps rows whose source
        /// revision is one of them.
        /// </summary>
        internal static IFindCondition<MoveRealizationRow> Build(uint orgId, RepId repId,
            Func<int, bool> brIdCondition, StorageFiles storageFiles)
        {
            return new FindByMoveRealizationSrcRevIds(
                RevisionQuery.FindRevisionIdsForBranch(orgId, repId, brIdCondition, storageFiles));
        }
    }

    internal static class FindByMoveRealizationSrcChangeset
    {
        /// <summary>
        /// Same as the source branch case, but revisions are selected by changeset id.
        /// </summary>
        internal static IFindCondition<MoveRealizationRow> Build(uint orgId, RepId repId,
            Func<int, bool> csetIdCondition, StorageFiles storageFiles)
        {
            return new FindByMoveRealizationSrcRevIds(
                RevisionQuery.FindRevisionIdsForChangeset(orgId, repId, csetIdCondition, storageFiles));
        }
    }

    internal static class FindByMoveRealizationDstBranch
    {
        /// <summary>
        /// Matches rows whose destination revision lies on a matching branch; remove rows keep the
        /// empty marker there, so they match only if the resolved set contains that value.
        /// </summary>
        internal static IFindCondition<MoveRealizationRow> Build(uint orgId, RepId repId,
            Func<int, bool> brIdCondition, StorageFiles storageFiles)
        {
            return new FindByMoveRealizationDstRevIds(
                   RevisionQuery.FindRevisionIdsForBranch(orgId, repId, brIdCondition, storageFiles));
        }
    }

    internal static class FindByMoveRealizationDstChangeset
    {
        /// <summary>
        /// Matches rows whose destination revision belongs to a matching changeset.
        /// </summary>
        internal static IFindCondition<MoveRealizationRow> Build(uint orgId, RepId repId,
            Func<int, bool> csetIdCondition, StorageFiles storageFiles)
        {
            return new FindByMoveRealizationDstRevIds(
                RevisionQuery.FindRevisionIdsForChangeset(orgId, repId, csetIdCondition, storageFiles));
        }
    }

    internal class FindByMoveRealizationOwner : IFindCondition<MoveRealizationRow>
    {
        /// <summary>
        /// Private constructor: Build resolves owner names to seid ids so that each row test is a
        /// set lookup on OwnerId.
        /// </summary>
        FindByMoveRealizationOwner(System.Collections.Generic.HashSet<int> ownerIds)
        {
            mOwnerIds = ownerIds;
        }

        internal static IFindCondition<MoveRealizationRow> Build(
            uint orgId, RepId repId,
            Func<string, bool> ownerNameCondition,
            StorageFiles storageFiles)
        {
            return new FindByMoveRealizationOwner(
                SeidQuery.FindRepositorySeidIdsForName(
                    orgId, repId, ownerNameCondition, storageFiles));
        }

        bool IFindCondition<MoveRealizationRow>.Matches(ref MoveRealizationRow current)
        {
            return mOwnerIds.Contains(current.OwnerId);
        }

        readonly System.Collections.Generic.HashSet<int> mOwnerIds;
    }
}
