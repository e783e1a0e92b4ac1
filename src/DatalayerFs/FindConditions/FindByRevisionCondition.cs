/*
 * Filters merge-link rows by destination changeset, link realization id or revision ids, and most
 * of these filters also require a merge-type match through RevisionTypeMatcher. The single-id
 * classes compare one field for equality. The list-taking classes copy their input into a HashSet
 * when they are built, so each row test is a hash lookup and later changes to the caller's list
 * have no effect. Where both tests apply, the id test comes first, so the type mask is only
 * checked for rows that already match on id.
 */
using System.Collections.Generic;
using Codice.CM.Common;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByRevisionMergeChangesetId
        : IFindCondition<RevisionMergeRow>
    {
        bool IFindCondition<RevisionMergeRow>.Matches(
            ref RevisionMergeRow current)
        {
            return current.DestinationChangesetId == mTargetChangesetId
                && RevisionTypeMatcher.MatchesType(mTargetMergeType, current.Type);
        }

        internal FindByRevisionMergeChangesetId(
                    int changesetId,
                    short mergeType)
        {
            mTargetChangesetId = changesetId;
            mTargetMergeType = mergeType;
        }

        private int mTargetChangesetId;
        private short mTargetMergeType;
    }

    internal class FindByRevisionMergeLinkRealizationId
        : IFindCondition<RevisionMergeRow>
    {
        bool IFindCondition<RevisionMergeRow>.Matches(
            ref RevisionMergeRow current)
        {
            return current.LinkRealizationId == mTargetLinkRealizationId
                && RevisionTypeMatcher.MatchesType(mTargetMergeType, current.Type);
        }

        internal FindByRevisionMergeLinkRealizationId(
                    int linkRealizationId,
                    short mergeType)
        {
            mTargetLinkRealizationId = linkRealizationId;
            mTargetMergeType = mergeType;
        }

        private int mTargetLinkRealizationId;
        private short mTargetMergeType;
    }

    internal class FindByRevisionMergeChangesetIds
        : IFindCondition<RevisionMergeRow>
    {
        bool IFindCondition<RevisionMergeRow>.Matches(
            ref RevisionMergeRow current)
        {
            return mTargetChangesetIds.Contains(current.DestinationChangesetId)
                && RevisionTypeMatcher.MatchesType(mTargetMergeType, current.Type);
        }

        internal FindByRevisionMergeChangesetIds(
            List<int> changesetIds,
            short mergeType)
        {
            // Duplicate ids collapse in the set. An empty list makes every row fail.
            mTargetChangesetIds = new HashSet<int>(changesetIds);
            mTargetMergeType = mergeType;
        }

        private HashSet<int> mTargetChangesetIds;
        private short mTargetMergeType;
    }

    internal class FindByRevisionMergeRevisionId
        : IFindCondition<RevisionMergeRow>
    {
        bool IFindCondition<RevisionMergeRow>.Matches(
            ref RevisionMergeRow current)
        {
            // A row qualifies when either end of the merge is one of the target revisions and the
            // type also fits.
            return MatchesRevision(ref current)
            && RevisionTypeMatcher.MatchesType(mTargetMergeType, current.Type);
        }

        internal FindByRevisionMergeRevisionId(
            List<int> revisionIds,
            short mergeType)
        {
            mTargetRevisionIds = new HashSet<int>(revisionIds);
            mTargetMergeType = mergeType;
        }

        private bool MatchesRevision(ref RevisionMergeRow revisionMerge)
        {
            // Both the source and the destination are checked. A merge between two target
            // revisions still yields a single match, because each row is tested once.
            return mTargetRevisionIds.Contains(revisionMerge.SourceRevisionId)
            || mTargetRevisionIds.Contains(revisionMerge.DestinationRevisionId);
        }

        private HashSet<int> mTargetRevisionIds;
        private short mTargetMergeType;
    }

    internal class FindByRevisionMergeLinkRealizationIds
        : IFindCondition<RevisionMergeRow>
    {
        bool IFindCondition<RevisionMergeRow>.Matches(
            ref RevisionMergeRow current)
        {
            // Unlike the other merge conditions, this one applies no merge-type filter, so a row
            // of any type on a listed link realization matches.
            return mTargetLinkRealizationIds.Contains(
                current.LinkRealizationId);
        }

        internal FindByRevisionMergeLinkRealizationIds(
            List<int> linkRealIds)
        {
            mTargetLinkRealizationIds = new HashSet<int>(linkRealIds);
        }

        private HashSet<int> mTargetLinkRealizationIds;
    }

    internal static class RevisionTypeMatcher
    {
        /// <summary>
        /// targetType is a bit mask, and 0 accepts every type. Otherwise a row matches when it
        /// shares at least one bit with the mask. For example, target 3 (bits 1 and 2) accepts a
        /// row of type 2 but rejects one of type 4.
        /// </summary>
        internal static bool MatchesType(short targetType, short currentType)
        {
            if (targetType == 0)
                return true;

            return (currentType & targetType) != 0;
        }
    }
}
