/*
 * Translates one query predicate into a replication source row filter. The switch on
 * predicate.FieldType picks the condition class for SourceId, SourceServer or SourceRepository. It
 * hands that class the predicate compiled by FieldConditionBuilder into an int test or a string
 * test.
 */
using System;
using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal static class ReplicationSourceFindConditionBuilder
    {
        internal static IFindCondition<ReplicationSourceRow> BuildFromPredicate(
            RepId repId,
            Predicate predicate,
            StorageFiles storageFiles)
        {
            switch (predicate.FieldType)
            {
                case EnumQueryAttributeType.SourceId:
                    return new FindByReplicationSourceIdCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));
                case EnumQueryAttributeType.SourceServer:
                    return new FindByReplicationSourceServerCondition(
                        FieldConditionBuilder.BuildStringCondition(predicate));
                case EnumQueryAttributeType.SourceRepository:
                    return new FindByReplicationSourceRepositoryCondition(
                        FieldConditionBuilder.BuildStringCondition(predicate));
            }

            // Any other field type falls out of the switch and raises NotSupportedException naming
            // the field, so each newly supported attribute needs its own case above.
            throw new NotSupportedException(string.Format(
                "The condition {0} is not supported yet.",
                predicate.FieldType));
        }
    }
}
