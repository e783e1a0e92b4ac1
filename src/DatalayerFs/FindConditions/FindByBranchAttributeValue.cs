/*
 * Builds a branch filter from a test on attribute values. AttributeRealizationQuery finds, once,
 * the ids of objects whose attribute value passes, and a branch matches only when its id is among
 * them.
 */
using System;
using System.Collections.Generic;
using Codice.Client.Common;
using Codice.CM.Common;
using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    static class FindByBranchAttributeValue
    {
        internal static IFindCondition<BranchRow> Build(
            uint ipId,
            RepId repId,
            Func<string, bool> attValueCondition,
            StorageFiles storageFiles)
        {
            HashSet<int> brAtIds = AttributeRealizationQuery.FindObjectIdsWithAttributeValue(
                ipId, repId, attValueCondition, storageFiles);

            return new FindByBranchIds(brAtIds);
        }
    }
}
