/*
 * Splits one line of text into word elements for a finer diff, and compares whole lines by a
 * normalized form of their content. The word list is built on the first NumElements or GetElement
 * call and cached. Equality uses a separately cached string from
 * BaseLine.CalculateComparableContent, not the word list. Before splitting, leading and trailing
 * characters listed for the comparison method are trimmed. The rest becomes either one element per
 * character or runs of word characters, runs of blanks and single punctuation marks.
 */
using System.Collections;
using System.Text;

namespace Codice.CM.Client.Differences
{
    public class LineComparable : BaseLine, IDiffComparable
    {
        /// <summary>
        /// Cached Word list; null until first requested.
        /// </summary>
        IList mWords;
        bool mbByChars;
        /// <summary>
        /// Cached normalized text; null until the first Equals call needs it.
        /// </summary>
        string mComparableContent;

        public LineComparable(string content, ComparisonMethodTypes comparisonMethod, bool bByChars)
            : base(content, comparisonMethod)
        {
            mbByChars = bByChars;
        }

        public int NumElements
        {
            get
            {
                if (mWords == null)
                {
                    mWords = GenerateWords(mContent, mComparisonMethod, mbByChars);
                }

                return mWords.Count;
            }
        }

        /// <summary>
        /// No range check here, so index must be below NumElements.
        /// </summary>
        public object GetElement(int index)
        {
            if (mWords == null)
            {
                mWords = GenerateWords(mContent, mComparisonMethod, mbByChars);
            }

            return mWords[index];
        }

        /// <summary>
        /// Anything that is not a LineComparable is unequal. Otherwise the result follows the
        /// normalized text for the comparison method, not the raw content or the words.
        /// </summary>
        public bool Equals(IDiffComparable element)
        {
            LineComparable otherLine = element as LineComparable;

            if (otherLine == null)
                return false;

            return GetComparableContent() == otherLine.GetComparableContent();
        }

        string GetComparableContent()
        {
            if (mComparableContent == null)
            {
                mComparableContent = BaseLine.CalculateComparableContent(
                    mContent, mComparisonMethod);
            }

            return mComparableContent;
        }

        /// <summary>
        /// Null or empty content, and content made only of trimmed characters, both give an empty
        /// list. Otherwise the split covers only the span from the first to the last character
        /// outside the method's trim set. For example, if that set holds the space, "  ab  " is
        /// split over "ab" only.
        /// </summary>
        static IList GenerateWords(string content,
            ComparisonMethodTypes comparisonMethod, bool bByChars)
        {
            if (content == null || content.Length == 0)
            {
                return new ArrayList(0);
            }

            // Indexed by the enum's numeric value, so the base table needs an entry for each
            // comparison method.
            char[] charsToStrip = mCharsToStrip[(int)comparisonMethod];

            int initialValidPosition = ObtainTheFirstValidPosition(content, charsToStrip);

            if (initialValidPosition == -1)
            {
                return new ArrayList(0);
            }

            // Cannot be -1 here, because a valid first position was already found.
            int endValidPosition = ObtainTheLastValidPosition(content, charsToStrip);

            if (bByChars)
                return GenerateCharWords(content, initialValidPosition, endValidPosition);

            return GenerateWords(
                content, initialValidPosition, endValidPosition);
        }

        static bool IsIgnoredChar(char c, char[] charsToIgnored)
        {
            foreach (char ignoredChar in charsToIgnored)
            {
                if (c == ignoredChar)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// With no trim characters every position is valid, so the search starts at 0. It returns
        /// -1 only when every character is trimmed.
        /// </summary>
        static int ObtainTheFirstValidPosition(string text, char[] charsToIgnored)
        {
            if (charsToIgnored == null || charsToIgnored.Length == 0)
                return 0;

            for (int number = 0; number < text.Length; number++)
            {
                if (!IsIgnoredChar(text[number], charsToIgnored))
                    return number;
            }

            return -1;
        }

        static int ObtainTheLastValidPosition(string text, char[] charsToIgnored)
        {
            if (charsToIgnored == null || charsToIgnored.Length == 0)
                return text.Length - 1;

            for (int number = text.Length - 1; number >= 0; number--)
            {
                if (!IsIgnoredChar(text[number], charsToIgnored))
                    return number;
            }

            return -1;
        }

        /// <summary>
        /// Each Word covers exactly one position, with start equal to end.
        /// </summary>
        static IList GenerateCharWords(string content, int initial, int end)
        {
            ArrayList result = new ArrayList();

            for (int position = initial; position <= end; position++)
            {
                var w = new Word(position, position, content[position].ToString());

                result.Add(w);
            }

            return result;
        }

        /// <summary>
        /// Scans left to right, keeping the open run in word and its start in initialPosition. A
        /// Word is closed when the scan moves between word and separator characters, or meets a
        /// separator that is not a blank following a blank. Consecutive spaces and tabs therefore
        /// merge, while every other separator stands alone. For "a  b" this yields "a" (0-0), "  "
        /// (1-2) and "b" (3-3), and "f((" yields "f", "(" and "(".
        /// </summary>
        static IList GenerateWords(string content, int initialValidPosition, int endValidPosition)
        {
            ArrayList result = new ArrayList();

            StringBuilder word = new StringBuilder();
            // The first valid character seeds the run, so the loop starts one position later and
            // at least one Word is always produced.
            word.Append(content[initialValidPosition]);
            char lastChar = content[initialValidPosition];

            int initialPosition = initialValidPosition;

            for (int i = initialValidPosition + 1; i <= endValidPosition; i++)
            {
                char currentChar = content[i];

                if (IsSeparator(currentChar))
                {
                    // "  \t" is considered a Word
                    if (!IsSpace(currentChar) || !IsSpace(lastChar))
                    {
                        Word w = new Word(initialPosition, i - 1, word.ToString());
                        result.Add(w);
                        initialPosition = i;
                        word = new StringBuilder();
                    }
                }
                else
                {
                    if (IsSeparator(lastChar))
                    {
                        // "  \t" is considered a Word
                        if (IsSpace(lastChar) && IsSpace(currentChar))
                            continue;

                        Word w = new Word(initialPosition, i - 1, word.ToString());
                        result.Add(w);
                        initialPosition = i;
                        word = new StringBuilder();
                    }
                }

                word.Append(currentChar);
                lastChar = currentChar;
            }

            // The run still open at the end is closed at endValidPosition, which is inclusive.
            Word finalWord = new Word(
                initialPosition,
                endValidPosition, word.ToString());
            result.Add(finalWord);

            return result;
        }

        static bool IsSpace(char c)
        {
            return c == '\t' || c == ' ';
        }

        /// <summary>
        /// Letters, digits, underscore and any character above 127 count as word characters; every
        /// other character separates words.
        /// </summary>
        static bool IsSeparator(char c)
        {
            // This is the approximate set of separators used in the language and
            // in English natural text
            if (c >= 'A' && c <= 'Z')
                return false;
            if (c >= '0' && c <= '9')
                return false;
            if (c == '_') // C# identifiers, for example
                return false;
            if (c >= 'a' && c <= 'z')
                return false;
            if (c > 127) // utf8 
                return false;
            return true;
        }
    }
}
