/*
 * Filters branches by owner name. Build turns the name test into the set of matching owner ids
 * once, through SeidQuery. Each row then matches by looking up its OwnerId in that set.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    class FindByBranchOwner : IFindCondition<BranchRow>
    {
        internal static IFindCondition<BranchRow> Build(
            uint ipId,
            RepId repId,
            Func<string, bool> ownerNameCondition,
            StorageFiles storageFiles)
        {
            return new FindByBranchOwner(
                SeidQuery.FindRepositorySeidIdsForName(
                    ipId, repId, ownerNameCondition, storageFiles));
        }

        bool IFindCondition<BranchRow>.Matches(ref BranchRow current)
        {
            return mOwnerIds.Contains(current.OwnerId);
        }

        /// <summary>
        /// The constructor is private, so the owner set always comes from Build.
        /// </summary>
        FindByBranchOwner(HashSet<int> ownerIds)
        {
            mOwnerIds = ownerIds;
        }

        HashSet<int> mOwnerIds;
    }
}
