/*
 * Wraps another condition and returns the opposite of its result for each row, passing the row
 * through by reference.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class NegatedCondition<T> : IFindCondition<T> where T : struct
    {
        internal NegatedCondition(IFindCondition<T> condition)
        {
            mCondition = condition;
        }

        bool IFindCondition<T>.Matches(ref T current)
        {
            return !mCondition.Matches(ref current);
        }

        readonly IFindCondition<T> mCondition;
    }
}
