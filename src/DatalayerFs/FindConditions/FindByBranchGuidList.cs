/*
 * Recognises a branch GUID predicate whose operator is "=" and whose value starts with the list
 * prefix. It turns the comma-separated GUIDs after that prefix into a set that backs a branch row
 * condition.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal static class FindByBranchGuidList
    {
        /// <summary>
        /// All three checks must pass: a non-string query value fails, and the prefix test ignores
        /// case.
        /// </summary>
        internal static bool IsGuidListCondition (Predicate guidCondition)
        {
            if (guidCondition.FieldType != EnumQueryAttributeType.Guid)
                return false;

            if (guidCondition.Operator != "=")
                return false;

            if (!(guidCondition.Object1.QueryValue is string filterValue))
                return false;

            return filterValue.StartsWith(LIST_GUIDS_CONDITION_PREFIX, StringComparison.InvariantCultureIgnoreCase);
        }

        internal static IFindCondition<BranchRow> Build (Predicate guidCondition)
        {
            HashSet<Guid> guids = GetGuids(guidCondition);

            return new FindByBranchGuids(guids);
        }

        /// <summary>
        /// Returns null for a null or empty solved value. Otherwise it cuts off the prefix length,
        /// splits on commas and adds each token, so repeated GUIDs collapse and a malformed token
        /// makes new Guid throw.
        /// </summary>
        static HashSet<Guid> GetGuids (Predicate listGuidsCondition)
        {
            string condValue = listGuidsCondition.Object1.SolvedValue as string;

            if (string.IsNullOrEmpty(condValue))
                return null;

            condValue = condValue.Substring(LIST_GUIDS_CONDITION_PREFIX.Length);

            string[] tokens = condValue.Split(',');

            HashSet<Guid> result = new HashSet<Guid>();

            foreach (string token in tokens)
            {
                result.Add(new Guid(token));
            }

            return result;
        }

        const string LIST_GUIDS_CONDITION_PREFIX = "list";
    }
}
