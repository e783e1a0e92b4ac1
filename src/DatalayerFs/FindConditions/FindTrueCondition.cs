/*
 * Condition whose Matches returns true for every row of any struct type.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindTrueCondition<T> : IFindCondition<T> where T : struct
    {
        bool IFindCondition<T>.Matches(ref T current)
        {
            return true;
        }
    }
}
