/*
 * Maps a merge source's options to a MergeType. Subtractive is tested before cherrypick, so
 * options carrying both give a subtractive type. The interval option picks the interval variant of
 * each, and anything else is a plain Merge.
 */
namespace Codice.CM.Common.Merge
{
    public class MergeTypeTranslator
    {
        public static MergeType GetMergeType(MergeSource mergeSource)
        {
            MergeOptions options = mergeSource.mergeOptions;

            if (MergeOptionsChecker.IsSubstractive(options))
            {
                if (MergeOptionsChecker.IsInterval(mergeSource.mergeOptions))
                    return MergeType.IntervalCherrypickSubtractive;

                return MergeType.CherrypickSubtractive;
            }

            if (MergeOptionsChecker.IsCherrypick(options))
            {
                if (MergeOptionsChecker.IsInterval(mergeSource.mergeOptions))
                    return MergeType.IntervalCherrypick;

                return MergeType.Cherrypicking;
            }

            return MergeType.Merge;
        }
    }
}
