/*
 * Lowercases only the first character, so RequestAvgTime becomes requestAvgTime; an empty string
 * is returned unchanged.
 */
namespace WebAdmin.Monitor.Helpers
{
    public static class StringHelpers
    {
        public static string ToJsonId(this string str)
        {
            if (str.Length == 0)
                return str;

            return char.ToLowerInvariant(str[0]) + str.Substring(1);
        }
    }
}
