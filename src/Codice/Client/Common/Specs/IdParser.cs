/*
 * Parses an id as a long. Null or empty input counts as a successful parse that yields -1.
 */
namespace Codice.Client.Common.Specs
{
    internal static class IdParser
    {
        internal static bool TryParse(string id, out long result)
        {
            if (string.IsNullOrEmpty(id))
            {
                result = -1;
                return true;
            }

            return long.TryParse(id, out result);
        }
    }
}
