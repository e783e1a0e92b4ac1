/*
 * Turns a condition on attribute values into a revision filter. AttributeRealizationQuery gathers
 * the ids of objects whose attribute value passes the condition, once per Build call. Each
 * revision is then matched by membership in that set through FindByRevisionIds.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal static class FindByRevisionAttributeValue
    {
        internal static IFindCondition<RevisionRow> Build(
            uint orgId,
            RepId repId,
            Func<string, bool> attValueCondition,
            StorageFiles storageFiles)
        {
            HashSet<int> revIds = AttributeRealizationQuery.
                FindObjectIdsWithAttributeValue(
                    orgId, repId, attValueCondition, storageFiles);

            return new FindByRevisionIds(revIds);
        }
    }
}
