/*
 * Turns a condition on attribute type ids into a revision filter. AttributeRealizationQuery
 * collects the ids of objects that carry a matching attribute, and FindByRevisionIds wraps them.
 * The lookup runs once, when Build is called, so each row is then tested only against the
 * resulting set.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal static class FindByRevisionAttributeType
    {
        internal static IFindCondition<RevisionRow> Build(
            uint orgId,
            RepId repId,
            Func<int, bool> attIdCondition,
            StorageFiles storageFiles)
        {
            HashSet<int> revIds = AttributeRealizationQuery.
                FindObjectIdsWithAttribute(
                    orgId, repId, attIdCondition, storageFiles);

            return new FindByRevisionIds(revIds);
        }
    }
}
