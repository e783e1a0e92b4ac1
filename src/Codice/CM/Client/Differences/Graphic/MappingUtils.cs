/*
 * Builds and reads integer line mappings in which each entry is a line number counted from 1 and a
 * 0 marks a padding entry.
 */
using System.Collections.Generic;

namespace Codice.CM.Client.Differences.Graphic
{
    public class MappingUtils
    {
        /// <summary>
        /// Walks back from virtualLineIndex to the nearest non-zero entry and returns it, or
        /// returns 0 if there is none. For example, [1,0,2,0] at index 3 gives 2.
        /// </summary>
        public static int FindNearestLine(List<int> mapping, int virtualLineIndex)
        {
            for (int i = virtualLineIndex; i >= 0; --i)
            {
                if (mapping[i] > 0)
                {
                    return mapping[i];
                }
            }

            return 0;
        }

        /// <summary>
        /// Appends firstLine+1 through firstLine+numLines and returns the last number written, so
        /// calls can chain. Starting at 3 with 2 lines adds 4 and 5 and returns 5; zero or negative
        /// numLines adds nothing and returns firstLine.
        /// </summary>
        public static int AddLinesToMapping(List<int> mapping, int firstLine, int numLines)
        {
            for (int i = 0; i < numLines; i++)
            {
                mapping.Add(++firstLine);
            }

            return firstLine;
        }

        public static void AddVirtualLinesToMapping(List<int> mapping, int numLines)
        {
            for (int i = 0; i < numLines; i++)
            {
                mapping.Add(0);
            }
        }
    }
}
