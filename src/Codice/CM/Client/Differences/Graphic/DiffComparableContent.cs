/*
 * Presents an IDiffContent to the diff algorithm as a sequence of DiffLine elements, one per line.
 * Each line's text is normalized by the comparison method, so ignored end-of-line or whitespace
 * differences compare equal. Lines are built on first request and cached per index under a lock,
 * so concurrent lookups share one DiffLine.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Client.Differences.Graphic
{
    public class DiffComparableContent : IDiffComparable
    {
        public DiffComparableContent(
            IDiffContent content,
            ComparisonMethodTypes comparisonMethod)
        {
            mContent = content;
            mComparisonMethod = comparisonMethod;
        }

        public string GetTextRange(int initialLine, int endLine)
        {
            return mContent.GetTextRange(initialLine, endLine);
        }

        /// <summary>
        /// Counts the leading whitespace that trimming removes, e.g. 3 for "   foo". Returns 0 when
        /// the method keeps whitespace.
        /// </summary>
        internal int GetTrimmedWhiteSpacesCount(int line)
        {
            if (mComparisonMethod != ComparisonMethodTypes.IgnoreWhiteSpaces &&
                mComparisonMethod != ComparisonMethodTypes.IgnoreEolWhiteSpaces)
                return 0;

            return mContent.GetLineText(line).Length -
                   mContent.GetLineText(line).TrimStart().Length;
        }

        int IDiffComparable.NumElements
        {
            get { return mContent.NumLines; }
        }

        /// <summary>
        /// Compares the raw, unnormalized text, so two contents that differ only in ignored
        /// whitespace are not equal here.
        /// </summary>
        bool IDiffComparable.Equals(IDiffComparable file)
        {
            if (this == file)
                return true;

            DiffComparableContent content = file as DiffComparableContent;

            if (content == null)
                return false;

            return mContent.Text == content.mContent.Text;
        }

        object IDiffComparable.GetElement(int index)
        {
            // Entries are never removed, so an index keeps the first DiffLine built for it, along
            // with any words cached on it.
            lock (mDiffLines)
            {
                DiffLine lineToReturn;
                if (mDiffLines.TryGetValue(index, out lineToReturn))
                {
                    return lineToReturn;
                }

                lineToReturn = new DiffLine(GetComparableContent(index));
                mDiffLines.Add(index, lineToReturn);
                return lineToReturn;
            }
        }

        string GetComparableContent(int line)
        {
            switch (mComparisonMethod)
            {
                case ComparisonMethodTypes.IgnoreEol:
                    return mContent.GetLineText(line);

                // Keeps the original terminator after trimming, so "  a \r\n" and "a\n" still
                // differ, while IgnoreEolWhiteSpaces turns both into "a".
                case ComparisonMethodTypes.IgnoreWhiteSpaces:
                    return mContent.GetLineText(line).Trim() +
                           mContent.GetLineTerminator(line);

                case ComparisonMethodTypes.IgnoreEolWhiteSpaces:
                    return mContent.GetLineText(line).Trim();

                default:
                    return mContent.GetLineTextIncludingLineTerminator(line);
            }
        }

        readonly IDiffContent mContent;
        readonly ComparisonMethodTypes mComparisonMethod;
        readonly Dictionary<int, DiffLine> mDiffLines = new Dictionary<int, DiffLine>();
    }
}
