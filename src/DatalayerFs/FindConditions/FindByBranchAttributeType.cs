/*
 * Builds a branch filter from an attribute id test. AttributeRealizationQuery reads the
 * repository's attribute data once for the ids of objects carrying a matching attribute, and those
 * ids become the branch id set.
 */
using System;
using System.Collections.Generic;
using Codice.Client.Common;
using Codice.CM.Common;
using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    static class FindByBranchAttributeType
    {
        internal static IFindCondition<BranchRow> Build(
            uint ipId,
            RepId repId,
            Func<int, bool> attIdCondition,
            StorageFiles storageFiles)
        {
            HashSet<int> brAtIds = AttributeRealizationQuery.FindObjectIdsWithAttribute(
                ipId, repId, attIdCondition, storageFiles);

            return new FindByBranchIds(brAtIds);
        }
    }
}
