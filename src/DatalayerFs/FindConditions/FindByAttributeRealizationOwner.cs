/*
 * Filters attribute realization rows by owner name without reading names per row. Build resolves
 * the name test once, through SeidQuery, into the set of matching owner ids. Matches is then just
 * a set lookup on each row's OwnerId.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    class FindByAttributeRealizationOwner : IFindCondition<AttributeRealizationRow>
    {
        internal static IFindCondition<AttributeRealizationRow> Build(
            uint orgId,
            RepId repId,
            Func<string, bool> ownerNameCondition,
            StorageFiles storageFiles)
        {
            return new FindByAttributeRealizationOwner(
                SeidQuery.FindRepositorySeidIdsForName(
                    orgId, repId, ownerNameCondition, storageFiles));
        }

        bool IFindCondition<AttributeRealizationRow>.Matches(
            ref AttributeRealizationRow attributeRealizationRow)
        {
            return mOwnerIds.Contains(attributeRealizationRow.OwnerId);
        }

        /// <summary>
        /// The constructor is private, so the owner set always comes from Build.
        /// </summary>
        FindByAttributeRealizationOwner(HashSet<int> ownerIds)
        {
            mOwnerIds = ownerIds;
        }

        HashSet<int> mOwnerIds;
    }
}
