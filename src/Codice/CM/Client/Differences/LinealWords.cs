/*
 * Flattens the word elements of a sequence of lines into one list, so a word can be addressed by
 * its index across all lines. For example, with lines of 3 and 2 words, index 4 is the second word
 * of the second line. The list is built on the first GetWord call and reused afterwards.
 */
using System.Collections;

namespace Codice.CM.Client.Differences
{
    class LinealWords
    {
        internal LinealWords(LineComparable[] lines)
        {
            mLines = lines;
        }

        internal object GetWord(int index)
        {
            if (mLinealWords == null)
                mLinealWords = CalculateLinealWords(mLines);

            return mLinealWords[index];
        }

        static IList CalculateLinealWords(LineComparable[] lines)
        {
            ArrayList linealWords = new ArrayList();

            foreach (LineComparable line in lines)
                for (int i = 0; i < line.NumElements; i++)
                    linealWords.Add(line.GetElement(i));

            return linealWords;
        }

        readonly LineComparable[] mLines;

        IList mLinealWords;
    }
}
