/*
 * Splits a DifferencesBlock into two TextBlocks, one from the old data of its entries and one from
 * the new data. Each is anchored at the block's initial base or compare position. Entries with
 * null old data add nothing to the base side, and entries with null new data add nothing to the
 * compare side, so the two sides can hold different numbers of lines.
 */
using System.Collections;

namespace Codice.CM.Client.Differences
{
    public class TextBlockGroup
    {
        public TextBlockGroup(DifferencesBlock diffBlock,
            ComparisonMethodTypes type)
        {
            mComparisionMethodType = type;

            ArrayList baseData = new ArrayList();
            ArrayList compareData = new ArrayList();

            foreach (ItemDiff diff in diffBlock.Differences)
            {
                if (diff.OldData != null)
                    baseData.Add(GetLineFromDiffValue(diff.OldData));

                if (diff.NewData != null)
                    compareData.Add(GetLineFromDiffValue(diff.NewData));
            }

            mBaseData = new TextBlock(
                (LineComparable[])baseData.ToArray(typeof(LineComparable)),
                diffBlock.InitialBasePosition);

            mCompareData = new TextBlock(
                (LineComparable[])compareData.ToArray(typeof(LineComparable)),
                diffBlock.InitialComparePosition);
        }

        /// <summary>
        /// Values that are not IDiffLine yield null. A precomputed LineComparable is handed over
        /// with CleanPrecalculatedWords called on the source before it is returned. Otherwise a new
        /// LineComparable is built with word splitting rather than per-character splitting.
        /// </summary>
        LineComparable GetLineFromDiffValue(object diffValue)
        {
            IDiffLine diffLine = diffValue as IDiffLine;

            if (diffLine == null)
                return null;

            LineComparable cachedlLine = diffLine.GetPrecalculatedWords();

            if (cachedlLine != null)
            {
                diffLine.CleanPrecalculatedWords();
                return cachedlLine;
            }

            return new LineComparable(diffLine.Content,
                mComparisionMethodType, false);
        }

        public TextBlock BaseTextBlock
        {
            get
            {
                return mBaseData;
            }
        }

        public TextBlock CompareTextBlock
        {
            get
            {
                return mCompareData;
            }
        }

        ComparisonMethodTypes mComparisionMethodType;

        TextBlock mBaseData;
        TextBlock mCompareData;
    }
}
