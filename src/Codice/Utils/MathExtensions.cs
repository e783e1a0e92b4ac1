/*
 * Limits a value to the range from minimum to maximum, e.g. Clamp(15, 0, 10) gives 10.
 */
namespace Codice.Utils
{
    public static class MathExtensions
    {
        public static int Clamp(int value, int minimum, int maximum)
        {
            if (value < minimum)
                return minimum;

            if (value > maximum)
                return maximum;

            return value;
        }
    }
}
