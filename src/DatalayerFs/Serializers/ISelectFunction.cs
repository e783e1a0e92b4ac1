/*
 * Decides selection from a current struct and a result struct, both passed by reference.
 */
namespace DatalayerFs.Serializers
{
    interface ISelectFunction<T> where T : struct
    {
        bool IsSelected(ref T current, ref T result);
    }
}
