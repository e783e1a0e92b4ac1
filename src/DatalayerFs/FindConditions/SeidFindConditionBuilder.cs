/*
 * Maps a query predicate onto a SEID filter. The active and group fields become boolean tests,
 * while user name and user code both become a string test on the SEID's Data field, so those two
 * field types behave the same. Other field types throw NotSupportedException.
 */
using System;

using Codice.CM.Common;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal static class SeidFindConditionBuilder
    {
        internal static IFindCondition<SeidRow> BuildFromPredicate(
            RepId repId,
            Predicate predicate,
            StorageFiles storageFiles)
        {
            switch (predicate.FieldType)
            {
                case EnumQueryAttributeType.UserActive:
                    Func<bool, bool> activeCondition =
                        FieldConditionBuilder.BuildBooleanCondition(predicate);
                    return new FindBySeidActiveCondition(activeCondition);
                case EnumQueryAttributeType.UserName:
                case EnumQueryAttributeType.UserCode:
                    Func<string, bool> nameCondition =
                        FieldConditionBuilder.BuildStringCondition(predicate);
                    return new FindBySeidDataCondition(nameCondition);
                // The group predicate is applied to IsGroup. For example, a predicate that
                // requires true keeps only group entries.
                case EnumQueryAttributeType.UserGroup:
                    Func<bool, bool> groupCondition =
                        FieldConditionBuilder.BuildBooleanCondition(predicate);
                    return new FindBySeidGroupCondition(groupCondition);
                default:
                    throw new NotSupportedException(string.Format(
                        "The condition {0} is not supported.",
                        predicate.FieldType));
            }
        }
    }
}
