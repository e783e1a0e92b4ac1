/*
 * Wraps one line's comparable text for the diff algorithm. Equality and hashing use only that
 * text. Callers can cache a word split of the line on it, read it back and clear it.
 */
using Codice.CM.Client.Differences;

namespace Codice.CM.Client.Differences.Graphic
{
    internal class DiffLine : IDiffLine
    {
        internal DiffLine(string content)
        {
            mContent = content;
        }

        public string Content { get { return mContent; } }

        public void CachePrecalculatedWords(LineComparable lineByWords)
        {
            mPrecalculatedWords = lineByWords;
        }

        public LineComparable GetPrecalculatedWords()
        {
            return mPrecalculatedWords;
        }

        public void CleanPrecalculatedWords()
        {
            mPrecalculatedWords = null;
        }

        /// <summary>
        /// Two lines match only when their stored strings are equal, so any normalization must
        /// happen before construction.
        /// </summary>
        public override bool Equals(object obj)
        {
            DiffLine diffLine = obj as DiffLine;

            if (diffLine == null)
                return false;

            return mContent == diffLine.Content;
        }

        public override int GetHashCode()
        {
            return mContent.GetHashCode();
        }

        string mContent;
        LineComparable mPrecalculatedWords;
    }
}
