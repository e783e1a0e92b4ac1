/*
 * Parses text of the form "hex-decimal" into a revision id and a segment; for example, "1A-3"
 * gives revId 26 and segment 3. A token count other than two, or any part that fails to parse,
 * returns false.
 */
using System.Globalization;

namespace Codice.CM.PlasticCacheServer
{
    public static class RevIdAndSegmentFromString
    {
        public static bool TryGet(string input, out uint revId, out uint segment)
        {
            string[] tokens = input.Split('-');

            revId = 0;
            segment = 0;

            if (tokens.Length != 2)
                return false;

            if (!uint.TryParse(tokens[1], out segment))
                return false;

            if (!uint.TryParse(tokens[0], NumberStyles.HexNumber,
                CultureInfo.InvariantCulture, out revId))
                return false;

            return true;
        }
    }
}
