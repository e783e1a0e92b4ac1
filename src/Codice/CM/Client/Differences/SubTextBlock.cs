/*
 * Exposes a window of a shared LinealWords list as an IDiffComparable: element i maps to word i
 * plus the start index, for count elements. TextBlock.BuildSubTextBlock creates it with word
 * offsets computed from line word counts.
 */
using System;

namespace Codice.CM.Client.Differences
{
    public class SubTextBlock : IDiffComparable
    {
        internal SubTextBlock(
            LinealWords linealWords,
            int startIndex,
            int count)
        {
            mLinealWords = linealWords;
            mStartIndex = startIndex;
            mNumElements = count;
        }

        public int NumElements
        {
            get { return mNumElements; }
        }

        public object GetElement(int index)
        {
            if (index >= mNumElements)
                throw new ArgumentOutOfRangeException("index");

            return mLinealWords.GetWord(index + mStartIndex);
        }

        /// <summary>
        /// Elements are compared with != on object, so two blocks match only when every position
        /// holds the same element instance.
        /// </summary>
        public bool Equals(IDiffComparable block)
        {
            if (block.NumElements != NumElements)
                return false;

            for (int i = 0; i < NumElements; i++)
                if (GetElement(i) != block.GetElement(i))
                    return false;

            return true;
        }

        readonly LinealWords mLinealWords;
        readonly int mStartIndex;
        readonly int mNumElements = -1;
    }
}
