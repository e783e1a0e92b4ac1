/*
 * Represents a run of consecutive lines from one side of a diff, tagged with its absolute starting
 * line. The diff engine can treat it as one flat sequence of words. The words come from a
 * LinealWords built over the same lines. BuildSubTextBlock maps a range of lines onto the matching
 * word range of that shared list.
 */
using System.Text;

namespace Codice.CM.Client.Differences
{
    public class TextBlock : IDiffComparable
    {
        public TextBlock(LineComparable[] linesByWord, int startLine)
        {
            mLines = linesByWord;
            mAbsoluteStartLine = startLine;
            mLinealWords = new LinealWords(linesByWord);
        }

        /// <summary>
        /// startIndex and count are line indexes relative to this block, and negative, empty or
        /// overrunning requests return null. The word offset is the word count of the lines before
        /// startIndex. For example, with lines of 3, 2 and 4 words, (1, 2) gives a start of 3 and a
        /// count of 6.
        /// </summary>
        public SubTextBlock BuildSubTextBlock(int startIndex, int count)
        {
            if (startIndex < 0 || count <= 0)
                return null;

            if (startIndex + count > mLines.Length)
                return null;

            int startLinealWordIndex = CalculateNumElements(mLines, 0, startIndex);
            int acumCount = CalculateNumElements(mLines, startIndex, count);

            return new SubTextBlock(mLinealWords, startLinealWordIndex, acumCount);
        }

        public int NumElements
        {
            get
            {
                // -1 marks the total word count as not yet computed.
                if (mNumElements == -1)
                    mNumElements = CalculateNumElements(mLines, 0, mLines.Length);

                return mNumElements;
            }
        }

        public object GetElement(int index)
        {
            return mLinealWords.GetWord(index);
        }

        /// <summary>
        /// Same instance comparison as SubTextBlock: elements must be the identical objects.
        /// </summary>
        public bool Equals(IDiffComparable block)
        {
            if (NumElements != block.NumElements)
                return false;

            for (int i = 0; i < NumElements; i++)
                if (GetElement(i) != block.GetElement(i))
                    return false;

            return true;
        }

        public override string ToString()
        {
            StringBuilder result = new StringBuilder();

            foreach (LineComparable line in mLines)
            {
                result.Append(line.ToString());
                result.Append(System.Environment.NewLine);
            }

            return result.ToString();
        }

        public int AbsoluteStartLine
        {
            get { return mAbsoluteStartLine; }
        }

        /// <summary>
        /// Inclusive; for a block with no lines it is one less than the start line.
        /// </summary>
        public int AbsoluteEndLine
        {
            get { return mAbsoluteStartLine + mLines.Length - 1; }
        }

        public int NumLines
        {
            get { return mLines.Length; }
        }

        static int CalculateNumElements(LineComparable[] lines, int startIndex, int count)
        {
            int result = 0;

            for (int i = startIndex; i < startIndex + count; i++)
                result += lines[i].NumElements;

            return result;
        }

        readonly LineComparable[] mLines;
        readonly int mAbsoluteStartLine;
        readonly LinealWords mLinealWords;
        int mNumElements = -1;
    }
}
