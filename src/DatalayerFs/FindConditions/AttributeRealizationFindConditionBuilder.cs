/*
 * Turns one query predicate into a condition over attribute realization rows, choosing the row
 * field from the predicate's field type. FieldConditionBuilder first turns the predicate into a
 * typed test: int, string, date as a long, or Guid. The chosen condition class then applies that
 * test to each row. Value and owner predicates are resolved against repository storage files once,
 * when the condition is built, not once per row.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;
using DatalayerFs.DataQueries;
using DatalayerFs.Serializers.Names;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace DatalayerFs.FindConditions
{
    internal static class AttributeRealizationFindConditionBuilder
    {
        internal static IFindCondition<AttributeRealizationRow> BuildFromPredicate(
            uint orgId, RepId repId, Predicate predicate, StorageFiles storageFiles)
        {
            switch (predicate.FieldType)
            {
                case EnumQueryAttributeType.AttributeSrcObj:
                    {
                        Func<int, bool> sourceIdCondition = FieldConditionBuilder.BuildIntCondition(predicate);
                        return new FindByAttributeRealizationSourceCondition(sourceIdCondition);
                    }

                case EnumQueryAttributeType.AttributeType:
                    {
                        Func<int, bool> typeCondition = FieldConditionBuilder.BuildIntCondition(predicate);
                        return new FindByAttributeRealizationTypeCondition(typeCondition);
                    }

                case EnumQueryAttributeType.AttributeValue:
                    {
                        Func<string, bool> valueCondition = FieldConditionBuilder.BuildStringCondition(predicate);

                        // The string test runs once over the repository's attribute realization
                        // values file. FindByAttributeRealizationValue gets only the resulting
                        // offset set, and the test itself is not passed on.
                        HashSet<long> offsets = NameReader.ReadOffsets(
                            valueCondition, storageFiles.GetRepositoryAttributeRealizationValuesFile(orgId, repId));

                        return new FindByAttributeRealizationValue(offsets);
                    }

                case EnumQueryAttributeType.Date:
                    {
                        Func<long, bool> timestampCondition = FieldConditionBuilder.BuildDateCondition(predicate);
                        return new FindByAttributeRealizationDate(timestampCondition);
                    }

                case EnumQueryAttributeType.Guid:
                    {
                        Func<Guid, bool> guidCondition = FieldConditionBuilder.BuildGuidCondition(predicate);
                        return new FindByAttributeRealizationGuidCondition(guidCondition);
                    }

                case EnumQueryAttributeType.Id:
                    {
                        Func<int, bool> attrIdCondition = FieldConditionBuilder.BuildIntCondition(predicate);
                        return new FindByAttributeRealizationIdCondition(attrIdCondition);
                    }

                case EnumQueryAttributeType.Owner:
                    {
                        Func<string, bool> ownerNameCondition = FieldConditionBuilder.BuildStringCondition(predicate);
                        // Unlike most cases here, this goes through a static Build that also gets
                        // orgId, repId and the storage files, because owner names have to be
                        // looked up there first.
                        return FindByAttributeRealizationOwner.Build(orgId, repId, ownerNameCondition, storageFiles);
                    }
            }

            // A field type with no case in this switch falls through to here and throws. For
            // example, Comment is handled by the attribute builder but not by this one.
            throw new NotSupportedException(string.Format(
                "The condition {0} is not supported yet.", predicate.FieldType));
        }
    }
}
