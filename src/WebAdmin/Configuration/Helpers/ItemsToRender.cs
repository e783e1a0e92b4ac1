/*
 * Shortens a list of strings for display. It keeps items in order while their combined length
 * stays within 20 characters. The first item that would go past that limit is replaced by a single
 * "..." entry, which ends the list.
 */
using System.Collections.Generic;

namespace WebAdmin.Configuration.Helpers
{
    public static class ItemsToRender
    {
        private const int MAX_CHARACTERS = 20;

        public static List<string> Get(List<string> allItems)
        {
            List<string> result = new List<string>();

            // Null and empty input both give an empty list, never null.
            if (allItems == null || allItems.Count == 0)
                return result;

            int characterCount = 0;
            foreach (string item in allItems)
            {
                // Example: for three 8-character items, the first two total 16; the third would
                // make 24 > 20, so the result is the two items and then "...". A single item
                // longer than 20 characters returns just "...".
                if (item.Length + characterCount > MAX_CHARACTERS)
                {
                    result.Add("...");
                    return result;
                }

                result.Add(item);
                characterCount += item.Length;
            }

            return result;
        }
    }
}
