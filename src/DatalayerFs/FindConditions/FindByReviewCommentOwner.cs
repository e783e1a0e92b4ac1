/*
 * Filters review comments by owner name in two stages. Build resolves the name predicate once
 * through SeidQuery.FindRepositorySeidIdsForName into a set of seid ids for the repository.
 * Matches then checks each row's OwnerId against that set, so an empty set matches nothing.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewCommentOwner : IFindCondition<ReviewCommentRow>
    {
        private FindByReviewCommentOwner(HashSet<int> ownerIds)
        {
            mOwnerIds = ownerIds;
        }

        internal static IFindCondition<ReviewCommentRow> Build(
            uint orgId,
            RepId repId,
            System.Func<string, bool> ownerNameCondition,
            StorageFiles storageFiles)
        {
            HashSet<int> seidIds = SeidQuery.FindRepositorySeidIdsForName(
                orgId, repId, ownerNameCondition, storageFiles);
            return new FindByReviewCommentOwner(seidIds);
        }

        bool IFindCondition<ReviewCommentRow>.Matches(
            ref ReviewCommentRow current)
        {
            return mOwnerIds.Contains(current.OwnerId);
        }

        private HashSet<int> mOwnerIds;
    }
}
