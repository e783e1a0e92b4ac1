/*
 * Creates an array of the given length with every slot set to the same value (for reference types,
 * the same object).
 */
namespace Codice.Utils
{
    public static class ArrayBuilder
    {
        public static T[] BuildArray<T>(int size, T value)
        {
            T[] result = new T[size];

            for (int i = 0; i < size; i++)
                result[i] = value;

            return result;
        }
    }
}
