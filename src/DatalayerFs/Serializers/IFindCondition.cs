/*
 * Tests a struct value, passed by reference, against a find condition.
 */
using DatalayerFs.FindConditions;

namespace DatalayerFs.Serializers
{
    public interface IFindCondition<T> where T : struct
    {
        bool Matches(ref T current);
    }
}
