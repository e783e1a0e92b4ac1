/*
 * Maps a query predicate onto a secured-path filter according to its field type. For date, id,
 * path and tag, FieldConditionBuilder turns the predicate into a typed delegate, which is wrapped
 * in the matching condition class. For owner, the name test is resolved through
 * FindBySecuredPathOwner.Build, which uses the org, repository and storage files. Any other field
 * type throws NotSupportedException with the field type in its message.
 */
using System;

using Codice.CM.Common;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal static class SecuredPathFindConditionBuilder
    {
        internal static IFindCondition<SecuredPathRow> BuildFromPredicate(
            uint orgId,
            RepId repId,
            Predicate predicate,
            StorageFiles storageFiles)
        {
            switch (predicate.FieldType)
            {
                case EnumQueryAttributeType.Date:
                    // Date predicates become tests on a long value, which is applied to the row's
                    // Timestamp.
                    Func<long, bool> dateCondition =
                        FieldConditionBuilder.BuildDateCondition(predicate);
                    return new FindBySecuredPathDateCondition(dateCondition);
                case EnumQueryAttributeType.Id:
                    Func<int, bool> idCondition =
                        FieldConditionBuilder.BuildIntCondition(predicate);
                    return new FindBySecuredPathIdCondition(idCondition);
                case EnumQueryAttributeType.SecuredPath:
                    // The same string-condition builder serves both the path case and the tag case
                    // below; only the row field being tested differs.
                    Func<string, bool> pathCondition =
                        FieldConditionBuilder.BuildStringCondition(predicate);
                    return new FindBySecuredPathCondition(pathCondition);
                case EnumQueryAttributeType.SecuredPathTag:
                    Func<string, bool> tagCondition =
                        FieldConditionBuilder.BuildStringCondition(predicate);
                    return new FindBySecuredPathTagCondition(tagCondition);
                case EnumQueryAttributeType.Owner:
                    Func<string, bool> ownerCondition =
                        FieldConditionBuilder.BuildStringCondition(predicate);
                    // Owner is the only case here that needs orgId, repId and storageFiles. The
                    // names are turned into ids at this point, before any row is tested.
                    return FindBySecuredPathOwner.Build(
                        orgId, repId, ownerCondition, storageFiles);
                default:
                    throw new NotSupportedException(string.Format(
                        "The condition {0} is not supported.",
                        predicate.FieldType));
            }
        }
    }
}
