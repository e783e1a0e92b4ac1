/*
 * Builds per-row match tests (IFindCondition) and pick rules (ISelectFunction) over changeset
 * rows. BuildFromPredicate maps one query predicate to a test. Plain field types wrap a Func from
 * FieldConditionBuilder and check a row field on each Matches call. Attribute, revision,
 * replication and owner types run a lookup through StorageFiles once, while building, and keep the
 * resulting ids in a HashSet that Matches probes. CommentFinder fetches comments per row through a
 * lazily obtained repository blob index cache. Depending on the test, shelves are recognised
 * either by a negative ChangesetId or by BranchId -1.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Caches;
using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal static class ChangesetFindConditionBuilder
    {
        /// <summary>
        /// Dispatches on predicate.FieldType. Cases that call a static Build query storage right
        /// away and return a test over a fixed id set, so building can be costly and can fail on
        /// storage access; the other cases only capture a Func.
        /// </summary>
        internal static IFindCondition<ChangesetRow> BuildFromPredicate(
            uint orgId, RepId repId, Predicate predicate,
            CommentFinder commentFinder, StorageFiles storageFiles)
        {
            switch(predicate.FieldType)
            {
                case EnumQueryAttributeType.AttributeTypeCommon:
                {
                    Func<int, bool> attTypeCondition = FieldConditionBuilder.BuildIntCondition(predicate);
                    return FindByChangesetAttributeType.Build(orgId, repId, attTypeCondition, storageFiles);
                }
                case EnumQueryAttributeType.AttributeValueCommon:
                {
                    Func<string, bool> attValueCondition = FieldConditionBuilder.BuildStringCondition(predicate);
                    return FindByChangesetAttributeValue.Build(orgId, repId, attValueCondition, storageFiles);
                }
                case EnumQueryAttributeType.ChangesetBranch:
                {
                    Func<int, bool> csetBranchIdCondition = FieldConditionBuilder.BuildIntCondition(predicate);
                    // Row-field cases like this capture only the Func, so nothing is read until
                    // Matches runs.
                    return new FindByChangesetBranchIdCondition(csetBranchIdCondition);
                }
                case EnumQueryAttributeType.ChangesetId:
                {
                    Func<int, bool> csetIdCondition = FieldConditionBuilder.BuildIntCondition(predicate);
                    return new FindByChangesetIdCondition(csetIdCondition);
                }
                case EnumQueryAttributeType.ChangesetOnlyWithRevisions:
                {
                    // A disabled flag yields FindTrueCondition, so no revision data is read.
                    if (!BooleanConditionChecker.IsEnabled(predicate))
                        return new FindTrueCondition<ChangesetRow>();

                    return FindChangesetOnlyWithRevisions.Build(orgId, repId, storageFiles);
                }
                case EnumQueryAttributeType.ChangesetParent:
                {
                    Func<int, bool> csetParentIdCondition = FieldConditionBuilder.BuildIntCondition(predicate);
                    return new FindByChangesetParentIdCondition(csetParentIdCondition);
                }
                // Return-parent is not a row test here; the flag is detected separately through
                // ContainsReturnParentCondition.
                case EnumQueryAttributeType.ChangesetReturnParent:
                {
                    return new FindTrueCondition<ChangesetRow>();
                }
                case EnumQueryAttributeType.Comment:
                {
                    Func<string, bool> csetCommentCondition = FieldConditionBuilder.BuildStringCondition(predicate);
                    return new FindByChangesetComment(csetCommentCondition, commentFinder);
                }
                case EnumQueryAttributeType.Date:
                {
                    Func<long, bool> csetDateCondition = FieldConditionBuilder.BuildDateCondition(predicate);
                    return new FindByChangesetDateCondition(csetDateCondition);
                }
                case EnumQueryAttributeType.Guid:
                {
                    Func<Guid, bool> csetGuidCondition = FieldConditionBuilder.BuildGuidCondition(predicate);
                    return new FindByChangesetGuidCondition(csetGuidCondition);
                }
                // Id tests the row's object Id, whereas the ChangesetId case above tests the
                // changeset number.
                case EnumQueryAttributeType.Id:
                {
                    Func<int, bool> csetObjIdCondition = FieldConditionBuilder.BuildIntCondition(predicate);
                    return new FindByChangesetObjIdCondition(csetObjIdCondition);
                }
                case EnumQueryAttributeType.ObjReplicationLogId:
                {
                    Func<int, bool> replicationLogIdCondition = FieldConditionBuilder.BuildIntCondition(predicate);
                    return FindByChangesetReplicationLogId.Build(orgId, repId, replicationLogIdCondition, storageFiles);
                }
                case EnumQueryAttributeType.ObjReplicationSourceDate:
                {
                    Func<long, bool> replicationLogDateCondition = FieldConditionBuilder.BuildDateCondition(predicate);
                    // Replication dates go through BuildDateCondition, giving a long-valued test
                    // like the Date case.
                    return FindByChangesetReplicationLogDate.Build(orgId, repId, replicationLogDateCondition, storageFiles);
                }
                case EnumQueryAttributeType.ObjReplicationSourceId:
                {
                    Func<int, bool> replicationSourceIdCondition = FieldConditionBuilder.BuildIntCondition(predicate);
                    return FindByChangesetReplicationSourceId.Build(orgId, repId, replicationSourceIdCondition, storageFiles);
                }
                case EnumQueryAttributeType.ObjReplicationSourceRepository:
                {
                    Func<string, bool> replicationRepositoryCondition = FieldConditionBuilder.BuildStringCondition(predicate);
                    return FindByChangesetReplicationSourceRepository.Build(orgId, repId, replicationRepositoryCondition, storageFiles);
                }
                case EnumQueryAttributeType.ObjReplicationSourceServer:
                {
                    Func<string, bool> replicationServerCondition = FieldConditionBuilder.BuildStringCondition(predicate);
                    return FindByChangesetReplicationSourceServer.Build(orgId, repId, replicationServerCondition, storageFiles);
                }
                case EnumQueryAttributeType.Owner:
                {
                    Func<string, bool> replicationRepositoryCondition = FieldConditionBuilder.BuildStringCondition(predicate);
                    return FindByChangesetOwner.Build(orgId, repId, replicationRepositoryCondition, storageFiles);
                }
                // Any field type without a case throws NotSupportedException naming that type.
                default:
                    throw new NotSupportedException(string.Format(
                            "The condition {0} is not supported yet.", predicate.FieldType));
            }
        }

        /// <summary>
        /// Attaches, through AddGlobalCondition, a FindOnlyCompleteChangesets built with
        /// bIncludeShelves false, which rejects incomplete rows and rows on branch -1.
        /// </summary>
        internal static IFindCondition<ChangesetRow> AddCompletedCsetCondition (
            IFindCondition<ChangesetRow> findCondition)
        {
            return GenericConditionBuilder<ChangesetRow>.AddGlobalCondition(
                findCondition, new FindOnlyCompleteChangesets(false));
        }

        /// <summary>
        /// False when the predicate is absent from the generic condition; otherwise the flag's
        /// enabled state decides.
        /// </summary>
        internal static bool ContainsReturnParentCondition (GenericCondition genericCondition)
        {
            Predicate returnParentCondition = PredicateFinder.FindCondition(
                genericCondition, EnumQueryAttributeType.ChangesetReturnParent);

            if (returnParentCondition == null)
                return false;

            return BooleanConditionChecker.IsEnabled(returnParentCondition);
        }
    }

    internal class SelectOldestChangeset : ISelectFunction<ChangesetRow>
    {
        /// <summary>
        /// Returns true for any row when result is empty, negative ids included. After that,
        /// negative ids always give false and only a strictly smaller TimeStamp gives true: with
        /// result at 100, a row at 90 gives true and one at 100 gives false.
        /// </summary>
        bool ISelectFunction<ChangesetRow>.IsSelected(ref ChangesetRow current, ref ChangesetRow result)
        {
            if (ChangesetRow.IsEmpty(ref result))
                return true;

            if(current.ChangesetId < 0)
                return false;

            return current.TimeStamp < result.TimeStamp;
        }
    }

    internal class SelectOldestChangesetInBranch : ISelectFunction<ChangesetRow>
    {
        internal SelectOldestChangesetInBranch(int branchId)
        {
            mTargetBranch = branchId;
        }

        /// <summary>
        /// Incomplete rows and rows off mTargetBranch are rejected before the empty check, so
        /// unlike SelectOldestChangeset they never return true, even for an empty result; a
        /// negative id on the target branch still does.
        /// </summary>
        bool ISelectFunction<ChangesetRow>.IsSelected(ref ChangesetRow current, ref ChangesetRow result)
        {
            if (!current.IsComplete)
                return false;

            if (current.BranchId != mTargetBranch)
                return false;

            if (ChangesetRow.IsEmpty(ref result))
                return true;

            if(current.ChangesetId < 0)
                return false;

            return current.TimeStamp < result.TimeStamp;
        }

        int mTargetBranch;
    }

    internal static class FindByChangesetAttributeType
    {
        /// <summary>
        /// Collects the object ids that carry a matching attribute type from storage at build time;
        /// the returned test checks row Id, the object id, not ChangesetId.
        /// </summary>
        internal static IFindCondition<ChangesetRow> Build(
            uint orgId, RepId repId, Func<int, bool> attIdCondition, StorageFiles storageFiles)
        {
            HashSet<int> objectIds = AttributeRealizationQuery.FindObjectIdsWithAttribute(
                orgId, repId, attIdCondition, storageFiles);

            return new FindByChangesetObjectIds(objectIds);
        }
    }

    internal static class FindByChangesetAttributeValue
    {
        /// <summary>
        /// Same as the type lookup but on attribute values; the id set is taken once here and
        /// reused for every row.
        /// </summary>
        internal static IFindCondition<ChangesetRow> Build(
            uint orgId, RepId repId, Func<string, bool> attValueCondition, StorageFiles storageFiles)
        {
            HashSet<int> objectIds = AttributeRealizationQuery.FindObjectIdsWithAttributeValue(
                orgId, repId, attValueCondition, storageFiles);

            return new FindByChangesetObjectIds(objectIds);
        }
    }

    internal class FindByChangesetBranchIdCondition : IFindCondition<ChangesetRow>
    {
        internal FindByChangesetBranchIdCondition(Func<int, bool> csetBranchIdCondition)
        {
            mCsetBranchIdCondition = csetBranchIdCondition;
        }

        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            // Applies the Func to BranchId as is, so -1 reaches the Func like any other branch id.
            return mCsetBranchIdCondition(current.BranchId);
        }

        readonly Func<int, bool> mCsetBranchIdCondition;
    }

    internal class FindByChangesetIdCondition : IFindCondition<ChangesetRow>
    {
        internal FindByChangesetIdCondition(Func<int, bool> csetIdCondition)
        {
            mCsetIdCondition = csetIdCondition;
        }

        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            return mCsetIdCondition(current.ChangesetId);
        }

        readonly Func<int, bool> mCsetIdCondition;
    }

    internal class FindByChangesetParentIdCondition : IFindCondition<ChangesetRow>
    {
        internal FindByChangesetParentIdCondition(Func<int, bool> csetParentIdCondition)
        {
            mCsetParentIdCondition = csetParentIdCondition;
        }

        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            // Tests ParentId without the shelve filtering that FindByChangesetParentId applies.
            return mCsetParentIdCondition(current.ParentId);
        }

        readonly Func<int, bool> mCsetParentIdCondition;
    }

    internal class FindByChangesetGuidCondition : IFindCondition<ChangesetRow>
    {
        internal FindByChangesetGuidCondition(Func<Guid, bool> csetGuidCondition)
        {
            mCsetGuidCondition = csetGuidCondition;
        }

        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            // Builds a Guid from the row's bytes for each row tested, then applies the captured
            // Func.
            return mCsetGuidCondition(ChangesetRow.GetGuid(ref current));
        }

        readonly Func<Guid, bool> mCsetGuidCondition;
    }

    internal class FindByChangesetObjIdCondition : IFindCondition<ChangesetRow>
    {
        internal FindByChangesetObjIdCondition(Func<int, bool> csetObjIdCondition)
        {
            mCsetObjIdCondition = csetObjIdCondition;
        }

        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            return mCsetObjIdCondition(current.Id);
        }

        readonly Func<int, bool> mCsetObjIdCondition;
    }

    public class FindByChangesetId : IFindCondition<ChangesetRow>
    {
        public FindByChangesetId (int id)
        {
            mTargetCsetId = id;
        }

        /// <summary>
        /// Exact match on ChangesetId, with no completeness or shelve filtering.
        /// </summary>
        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            return current.ChangesetId == mTargetCsetId;
        }

        int mTargetCsetId;
    }

    internal class FindByChangesetParentId : IFindCondition<ChangesetRow>
    {
        internal FindByChangesetParentId(int parentId, bool bIncludeShelves)
        {
            mTargetParentId = parentId;
            mbIncludeShelves = bIncludeShelves;
        }

        /// <summary>
        /// ParentId must equal mTargetParentId. When shelves are excluded, negative changeset ids
        /// also fail while 0 passes, so with target 5 a row with id -3 and parent 5 fails and one
        /// with id 7 and parent 5 matches.
        /// </summary>
        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            if (current.ParentId != mTargetParentId)
                return false;

            if (!mbIncludeShelves)
                return current.ChangesetId >= 0;

            return true;
        }

        int mTargetParentId;
        bool mbIncludeShelves;
    }

    internal class FindByChangesetObjectId : IFindCondition<ChangesetRow>
    {
        internal FindByChangesetObjectId (int id)
        {
            mTargetObjId = id;
        }

        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            // Compares the object Id, so the target must be an object id rather than a changeset
            // number.
            return current.Id == mTargetObjId;
        }

        int mTargetObjId;
    }

    class FindByChangesetIds : IFindCondition<ChangesetRow>
    {
        /// <summary>
        /// Keeps the caller's set itself, so later changes to it alter what matches; the List
        /// overload below copies instead and drops duplicates.
        /// </summary>
        internal FindByChangesetIds(HashSet<int> ids)
        {
            mTargetCsetIds = ids;
        }

        internal FindByChangesetIds(List<int> ids)
        {
            mTargetCsetIds = new HashSet<int>(ids);
        }

        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            // Tests ChangesetId, so the ids here are changeset numbers, unlike
            // FindByChangesetObjectIds, which tests object Id.
            return mTargetCsetIds.Contains(current.ChangesetId);
        }

        readonly HashSet<int> mTargetCsetIds;
    }

    class FindByChangesetObjectIds : IFindCondition<ChangesetRow>
    {
        /// <summary>
        /// The List constructor copies into a new set, while the HashSet one keeps the caller's
        /// instance.
        /// </summary>
        internal FindByChangesetObjectIds(List<int> objIds)
            : this(new HashSet<int>(objIds))
        {
        }

        internal FindByChangesetObjectIds(HashSet<int> objIds)
        {
            mTargetCsetObjIds = objIds;
        }

        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            return mTargetCsetObjIds.Contains(current.Id);
        }

        readonly HashSet<int> mTargetCsetObjIds;
    }

    internal class FindByChangesetGuid : IFindCondition<ChangesetRow>
    {
        internal FindByChangesetGuid(Guid guid)
        {
            // Stores the 16 bytes in Guid.ToByteArray order; a row matches only if its Guid buffer
            // holds the same bytes in that order.
            mTargetGuid = guid.ToByteArray();
        }

        unsafe bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            // Pins the row's Guid buffer so a pointer can read it; the loop reads exactly as many
            // bytes as mTargetGuid holds and returns false at the first difference.
            fixed (byte* pGuid = current.Guid)
            {
                for (int i = 0; i < mTargetGuid.Length; i++)
                {
                    if (pGuid[i] != mTargetGuid[i])
                        return false;
                }

                return true;
            }
        }

        byte[] mTargetGuid;
    }


    class FindByChangesetGuids : IFindCondition<ChangesetRow>
    {
        /// <summary>
        /// Copies the list into a set, collapsing duplicates; with bOnlyComplete set, incomplete
        /// rows fail before the set lookup.
        /// </summary>
        internal FindByChangesetGuids(List<Guid> guids, bool bOnlyComplete)
        {
            mTargetGuids = new HashSet<Guid>(guids);
            mbOnlyComplete = bOnlyComplete;
        }

        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            if (mbOnlyComplete)
            {
                if (!current.IsComplete)
                    return false;
            }

            return mTargetGuids.Contains(ChangesetRow.GetGuid(ref current));
        }

        readonly HashSet<Guid> mTargetGuids;
        readonly bool mbOnlyComplete;
    }

    class FindByChangesetBranchId : IFindCondition<ChangesetRow>
    {
        internal FindByChangesetBranchId(int brId, bool bOnlyComplete)
        {
            mbOnlyComplete = bOnlyComplete;
            mTargetBranchId = brId;
        }

        /// <summary>
        /// With bOnlyComplete set, incomplete rows fail even when the branch matches.
        /// </summary>
        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            if (mbOnlyComplete)
            {
                if (!current.IsComplete)
                    return false;
            }

            return current.BranchId == mTargetBranchId;
        }

        readonly bool mbOnlyComplete;
        readonly int mTargetBranchId;
    }

    class FindOnlyCompleteChangesets : IFindCondition<ChangesetRow>
    {
        internal FindOnlyCompleteChangesets(bool bIncludeShelves)
        {
            mbIncludeShelves = bIncludeShelves;
        }

        /// <summary>
        /// Incomplete rows always fail. With shelves excluded, rows on branch -1 fail too, so with
        /// bIncludeShelves false a complete row on branch -1 gives false and one on branch 3 gives
        /// true.
        /// </summary>
        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            if (!current.IsComplete)
                return false;

            if (!mbIncludeShelves)
                return current.BranchId != -1;

            return true;
        }

        readonly bool mbIncludeShelves;
    }

    class FindByChangesetDateInterval : IFindCondition<ChangesetRow>
    {
        /// <summary>
        /// Bounds are stored as DateTime.Ticks and compared with the raw TimeStamp, so
        /// DateTime.Kind is not reconciled and row timestamps must use the same tick scale.
        /// </summary>
        internal FindByChangesetDateInterval(DateTime start, DateTime end)
        {
            mTargetStartDate = start.Ticks;
            mTargetEndDate   = end.Ticks;
        }

        /// <summary>
        /// Incomplete rows and negative ids fail first. Both bounds are inclusive, so with start
        /// 100 and end 200 ticks a TimeStamp of 200 matches and 201 does not.
        /// </summary>
        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            if (!current.IsComplete)
                return false;

            if (current.ChangesetId < 0)
                return false;

            if (current.TimeStamp < mTargetStartDate)
                return false;

            if (current.TimeStamp > mTargetEndDate)
                return false;

            return true;
        }

        readonly long mTargetStartDate;
        readonly long mTargetEndDate;
    }

    class FindOnlyShelves : IFindCondition<ChangesetRow>
    {
        /// <summary>
        /// Checks only for branch -1; unlike the other shelve-aware tests, it looks at neither
        /// IsComplete nor the sign of the id.
        /// </summary>
        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            return current.BranchId == -1;
        }
    }

    internal class FindByChangesetDateCondition : IFindCondition<ChangesetRow>
    {
        internal FindByChangesetDateCondition(Func<long, bool> csetDateCondition)
        {
            mCsetDateCondition = csetDateCondition;
        }

        /// <summary>
        /// Passes the raw TimeStamp; unlike FindByChangesetDateInterval, it does not reject
        /// incomplete rows or negative ids.
        /// </summary>
        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            return mCsetDateCondition(current.TimeStamp);
        }

        readonly Func<long, bool> mCsetDateCondition;
    }

    internal static class FindReturnChangesetParent
    {
        /// <summary>
        /// Runs ChangesetReader with childrenCondition over the repository changesets file at build
        /// time, then matches rows whose ChangesetId is one of the children's ParentIds; children
        /// 10 and 11 with parent 9 give the set {9}.
        /// </summary>
        internal static IFindCondition<ChangesetRow> Build(
            uint orgId, RepId repId, IFindCondition<ChangesetRow> childrenCondition,
            StorageFiles storageFiles)
        {
            List<ChangesetRow> childrenCsets = ChangesetReader.Read(childrenCondition,
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            HashSet<int> parentIds = GetParentCsetIds(childrenCsets);

            return new FindByChangesetIds(parentIds);
        }

        static HashSet<int> GetParentCsetIds (List<ChangesetRow> childrenCsets)
        {
            HashSet<int> result = new HashSet<int>();

            foreach (ChangesetRow cset in childrenCsets)
            {
                // Each child's ParentId is added as is, without checking that such a changeset
                // exists.
                result.Add(cset.ParentId);
            }

            return result;
        }
    }

    internal static class FindChangesetOnlyWithRevisions
    {
        /// <summary>
        /// Reads revision rows from the repository revisions data file, passing null as the
        /// condition, and keeps the ChangesetId of each returned revision; rows then match on
        /// ChangesetId.
        /// </summary>
        internal static IFindCondition<ChangesetRow> Build(
            uint orgId, RepId repId, StorageFiles storageFiles)
        {
            List<RevisionRow> revs = RevisionReader.Read(
                null, storageFiles.GetRepositoryRevisionsDataFile(orgId, repId));

            HashSet<int> csetIds = GetCsetsWithRevisions(revs);

            return new FindByChangesetIds(csetIds);
        }

        static HashSet<int> GetCsetsWithRevisions (List<RevisionRow> revs)
        {
            HashSet<int> result = new HashSet<int>();

            foreach (RevisionRow rev in revs)
            {
                // Revisions of the same changeset collapse into one set entry.
                result.Add(rev.ChangesetId);
            }

            return result;
        }
    }

    internal static class FindByChangesetReplicationLogId
    {
        /// <summary>
        /// Replication log entries that satisfy the id condition yield object ids, which are then
        /// tested against row Id.
        /// </summary>
        internal static IFindCondition<ChangesetRow> Build(
            uint orgId, RepId repId, Func<int, bool> replicationLogIdCondition,
            StorageFiles storageFiles)
        {
            HashSet<int> changesetIds = ReplicationLogQuery.FindObjectIdsForReplicationLogIdCondition(
                orgId, repId, replicationLogIdCondition, storageFiles);

            return new FindByChangesetObjectIds(changesetIds);
        }
    }

    internal static class FindByChangesetReplicationLogDate
    {
        /// <summary>
        /// Same as the log id lookup, with the condition applied to replication log dates as long
        /// values.
        /// </summary>
        internal static IFindCondition<ChangesetRow> Build(
            uint orgId, RepId repId, Func<long, bool> replicationLogDateCondition,
            StorageFiles storageFiles)
        {
            HashSet<int> changesetIds = ReplicationLogQuery.FindObjectIdsForReplicationLogDateCondition(
                orgId, repId, replicationLogDateCondition, storageFiles);

            return new FindByChangesetObjectIds(changesetIds);
        }
    }

    internal static class FindByChangesetReplicationSourceRepository
    {
        /// <summary>
        /// Runs two lookups at build time: first the replication sources whose repository name
        /// matches, then the replication log entries that point to those sources. The resulting
        /// object ids are tested against row Id. The second query runs even when the source set is
        /// empty.
        /// </summary>
        internal static IFindCondition<ChangesetRow> Build(
            uint orgId, RepId repId, Func<string, bool> repositoryNameCondition,
            StorageFiles storageFiles)
        {
            HashSet<int> replicationSourceIds = ReplicationSourceQuery.FindReplicationSourceIds(
                orgId, repId, new FindByReplicationSourceRepositoryName(repositoryNameCondition),
                storageFiles);

            HashSet<int> changesetIds = ReplicationLogQuery.FindObjectIdsForReplicationLogCondition(
                orgId, repId, new FindByReplicationLogReplicationSourceIds(replicationSourceIds),
                storageFiles);

            return new FindByChangesetObjectIds(changesetIds);
        }
    }

    internal static class FindByChangesetReplicationSourceServer
    {
        /// <summary>
        /// Same two-step lookup, filtering replication sources by server.
        /// </summary>
        internal static IFindCondition<ChangesetRow> Build(
            uint orgId, RepId repId, Func<string, bool> serverCondition, StorageFiles storageFiles)
        {
            HashSet<int> replicationSourceIds = ReplicationSourceQuery.FindReplicationSourceIds(
                orgId, repId, new FindByReplicationSourceServer(serverCondition),
                storageFiles);

            HashSet<int> changesetIds = ReplicationLogQuery.FindObjectIdsForReplicationLogCondition(
                orgId, repId, new FindByReplicationLogReplicationSourceIds(replicationSourceIds),
                storageFiles);

            return new FindByChangesetObjectIds(changesetIds);
        }
    }

    internal static class FindByChangesetReplicationSourceId
    {
        /// <summary>
        /// Same two-step lookup, filtering replication sources by their id.
        /// </summary>
        internal static IFindCondition<ChangesetRow> Build(
            uint orgId, RepId repId, Func<int, bool> sourceIdContidion, StorageFiles storageFiles)
        {
            HashSet<int> replicationSourceIds = ReplicationSourceQuery.FindReplicationSourceIds(
                orgId, repId, new FindByReplicationSourceId(sourceIdContidion),
                storageFiles);

            HashSet<int> changesetIds = ReplicationLogQuery.FindObjectIdsForReplicationLogCondition(
                orgId, repId, new FindByReplicationLogReplicationSourceIds(replicationSourceIds),
                storageFiles);

            return new FindByChangesetObjectIds(changesetIds);
        }
    }

    internal class FindByChangesetComment : IFindCondition<ChangesetRow>
    {
        internal FindByChangesetComment(Func<string, bool> commentCondition, CommentFinder commentFinder)
        {
            mCommentCondition = commentCondition;
            mCommentFinder = commentFinder;
        }

        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            // Looks up the comment for each row tested, using the row's object Id; rows with no
            // indexed comment, or with Id -1, are tested as the empty string.
            return mCommentCondition(mCommentFinder.GetComment(current.Id));
        }

        readonly Func<string, bool> mCommentCondition;

        readonly CommentFinder mCommentFinder;
    }

    internal class FindByChangesetOwner : IFindCondition<ChangesetRow>
    {
        /// <summary>
        /// Private, so instances come only from Build, which resolves owner names to seid ids once.
        /// </summary>
        FindByChangesetOwner (HashSet<int> ownerIds)
        {
            mOwnerIds = ownerIds;
        }

        internal static IFindCondition<ChangesetRow> Build(
            uint orgId, RepId repId, Func<string, bool> ownerNameCondition, StorageFiles storageFiles)
        {
            HashSet<int> ownerIds = SeidQuery.FindRepositorySeidIdsForName(
                orgId, repId, ownerNameCondition, storageFiles);

            return new FindByChangesetOwner(ownerIds);
        }

        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            return mOwnerIds.Contains(current.OwnerId);
        }

        HashSet<int> mOwnerIds;
    }

    internal class FindByShelveIdCondition : IFindCondition<ChangesetRow>
    {
        internal FindByShelveIdCondition(Func<int, bool> csetIdCondition)
        {
            mCsetIdCondition = csetIdCondition;
        }

        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            // Negates ChangesetId before the test, so a shelve stored as -4 is tested as 4.
            return mCsetIdCondition(-current.ChangesetId);
        }

        readonly Func<int, bool> mCsetIdCondition;
    }

    /// <summary>
    /// Reads changeset comments on demand for one repository; the repository's blob index cache is
    /// fetched on first use and then kept.
    /// </summary>
    internal class CommentFinder
    {
        internal CommentFinder (
            uint orgId, RepId repId, StorageFiles storageFiles, BlobIndexCache blobIndexCache)
        {
            mOrgId = orgId;
            mRepId = repId;
            mStorageFiles = storageFiles;
            mBlobIndexCache = blobIndexCache;
        }

        internal string GetComment(int objId)
        {
            // An id of -1 returns the empty string without any cache or file access.
            if (objId == -1)
                return string.Empty;

            // Fetched once per finder and reused for all later calls.
            if (mRepBlobIndexCache == null)
                mRepBlobIndexCache = mBlobIndexCache.GetRepositoryCache(mOrgId, mRepId);

            // The cache maps the comment's data request to its data offset; a missing entry gives
            // the empty string instead of a read.
            if (!mRepBlobIndexCache.TryGet(CommentReader.BuildDataRequest(objId), out long commentDataOffset))
                return string.Empty;

            return CommentReader.ReadComment(mOrgId, mRepId, commentDataOffset, mStorageFiles);
        }

        uint mOrgId;
        readonly RepId mRepId;
        readonly StorageFiles mStorageFiles;
        readonly BlobIndexCache mBlobIndexCache;
        /// <summary>
        /// Stays null until the first GetComment call that gets past the -1 check.
        /// </summary>
        ThreadSafeCache<Codice.CM.Data.DataRequest, long> mRepBlobIndexCache;
    }
}
