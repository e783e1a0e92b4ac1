/*
 * Searches a tree of query conditions for the first Predicate on a given field type, returning
 * null when the condition is null or when no predicate matches.
 */
using Codice.CM.Common;
using System.Collections;

namespace DatalayerFs.FindConditions
{
    internal static class PredicateFinder
    {
        internal static Predicate FindCondition(GenericCondition condition, EnumQueryAttributeType fieldType)
        {
            if (condition == null)
            {
                return null;
            }

            // The search is breadth-first, so a matching predicate nearer the root wins over a
            // deeper one, and among equal depths the earlier child wins.
            Queue queue = new Queue();
            queue.Enqueue(condition);

            while (queue.Count > 0)
            {
                GenericCondition nextCondition = (GenericCondition)queue.Dequeue();
                Predicate nextPredicate = nextCondition as Predicate;
                if (nextPredicate != null)
                {
                    if (nextPredicate.FieldType == fieldType)
                    {
                        return nextPredicate;
                    }

                    continue;
                }

                // Every node that is not a Predicate is cast to Condition, so any other
                // GenericCondition subtype raises InvalidCastException here.
                Condition nextResultCondition = (Condition)nextCondition;
                foreach (GenericCondition gcond in nextResultCondition.Conditions)
                {
                    queue.Enqueue(gcond);
                }
            }

            return null;
        }

    }
}
