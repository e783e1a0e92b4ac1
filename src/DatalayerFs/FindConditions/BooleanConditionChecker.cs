/*
 * Reads a predicate as true only when its operator is "=" and its solved value equals "T".
 * Anything else gives false, including a null value.
 */
using Codice.CM.Common;

namespace DatalayerFs.FindConditions
{
    static class BooleanConditionChecker
    {
        internal static bool IsEnabled(Predicate condition)
        {
            if (condition.Operator != "=")
                return false;

            if (condition.Object1.SolvedValue == null)
                return false;

            return condition.Object1.SolvedValue.Equals("T");
        }
    }
}
