using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions {

    /*
     *  Predicate = attribute by ReviewOwner
     *  First, the SEIDs are retrieved that match the condition within this repository,
     *  then each review will be returned if it holds a SeId that is inside the resulted set 
     **/
    internal class FindByReviewOwner : IFindCondition<ReviewRow>
    {
        /// <summary>
        /// Owner names are resolved once to the ids of this repository, so each row needs only one
        /// set lookup.
        /// </summary>
        internal static IFindCondition<ReviewRow> Build(
            uint orgId, RepId repId, Func<string, bool> ownerNameCondition, StorageFiles storageFiles)
        {

            // The ids are looked up within this repository only; an empty set rejects every
            // review.
            HashSet<int> ownerIds = SeidQuery.FindRepositorySeidIdsForName(orgId, repId, ownerNameCondition, storageFiles);
            return new FindByReviewOwner(ownerIds);

        }

        bool IFindCondition<ReviewRow>.Matches(ref ReviewRow current)
        {
            // Compares OwnerId with the resolved ids and never reads the owner name for each row.
            return mOwnerIds.Contains(current.OwnerId);
        }

        FindByReviewOwner(HashSet<int> ownerIds)
        {
            mOwnerIds = ownerIds;
        }

        HashSet<int> mOwnerIds;
    }
}
