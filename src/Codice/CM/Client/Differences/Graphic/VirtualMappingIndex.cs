/*
 * Builds a reverse lookup from a stored line number to its position in a mapping list, so later
 * lookups avoid scanning the list.
 */
using System.Collections.Generic;

namespace Codice.CM.Client.Differences.Graphic
{
    public class VirtualMappingIndex
    {
        private Dictionary<int, int> mIndex = new Dictionary<int,int>();

        public VirtualMappingIndex(List<int> mapping)
        {
            //[1,0,0,0,0,2,0,0,3]
            //
            //Index = {(1,0),(2,5),(3,8)}
            for (int i = 0; i < mapping.Count; i++)
            {
                // Zeros are skipped, and only the first position of a repeated number is kept.
                if (mapping[i] != 0)
                {
                    if (!mIndex.ContainsKey(mapping[i]))
                        mIndex.Add(mapping[i], i);
                }
            }
        }

        public int GetLineIndex(int line)
        {
            //Line in editor control starts in 0, but is stored as 1
            if (mIndex.ContainsKey(line+1))
                return mIndex[line+1];

            return -1;
        }
    }
}
