/*
 * Translates a parsed query tree of predicates and nested conditions into a matching tree of
 * IFindCondition objects. Leaves go to the caller's buildFromPredicate delegate, and groups become
 * ConditionGroup with their AND or OR operators. Any node marked negated is wrapped in
 * NegatedCondition. AddGlobalCondition then joins one extra condition to the result with AND.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal static class GenericConditionBuilder<T>
        where T : struct
    {
        internal static IFindCondition<T> AddGlobalCondition(
            IFindCondition<T> findCondition,
            IFindCondition<T> globalCondition)
        {
            // A null find condition means there is no query filter, so the global condition is
            // returned alone.
            if (findCondition == null)
                return globalCondition;

            // The global condition goes first, and the single And operator sits between the two
            // conditions.
            var conditions = new List<IFindCondition<T>>();
            conditions.Add(globalCondition);
            conditions.Add(findCondition);

            var operators = new List<FindConditionOperators>();
            operators.Add(FindConditionOperators.And);

            return new ConditionGroup<T>(conditions, operators);
        }

        internal static IFindCondition<T> BuildFindCondition(
            GenericCondition genericCondition,
            Func<Predicate, IFindCondition<T>> buildFromPredicate)
        {
            // A null tree yields null, which AddGlobalCondition treats as having no filter.
            if (genericCondition == null)
                return null;

            IFindCondition<T> findCondition = BuildFromGenericCondition(genericCondition, buildFromPredicate);

            if (genericCondition.IsNegated)
                return new NegatedCondition<T>(findCondition);

            return findCondition;
        }

        private static IFindCondition<T> BuildFromGenericCondition(GenericCondition genericCondition,
            Func<Predicate, IFindCondition<T>> buildFromPredicate)
        {
            // Anything that is not a Predicate is cast to Condition; any other GenericCondition
            // subtype would throw InvalidCastException here.
            if (genericCondition is Predicate)
                return buildFromPredicate((Predicate)genericCondition);

            return BuildFromCondition((Condition)genericCondition, buildFromPredicate);
        }

        private static IFindCondition<T> BuildFromCondition(
            Condition condition,
            Func<Predicate, IFindCondition<T>> buildFromPredicate)
        {
            var findConditions = new List<IFindCondition<T>>(condition.Conditions.Count);
            var findOperators = new List<FindConditionOperators>(condition.Operators.Count);

            // Sub-conditions go back through BuildFindCondition, so their own negation flags apply
            // at every level of nesting.
            foreach (GenericCondition subCondition in condition.Conditions)
                findConditions.Add(BuildFindCondition(subCondition, buildFromPredicate));

            foreach (string op in condition.Operators)
            {
                // Only "AND", in any letter case, becomes And; every other operator string becomes
                // Or.
                if (StringComparer.OrdinalIgnoreCase.Compare(op, "AND") == 0)
                    findOperators.Add(FindConditionOperators.And);
                else
                    findOperators.Add(FindConditionOperators.Or);
            }

            return new ConditionGroup<T>(findConditions, findOperators);
        }
    }
}
