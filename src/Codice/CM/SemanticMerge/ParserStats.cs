/*
 * Read-only record of code length and declaration counts, each paired with a count for unknown
 * parts. The values can be set only through the internal constructor, so code outside this
 * assembly can read them but never build one.
 */
namespace Codice.CM.SemanticMerge
{
    public class ParserStats
    {
        internal ParserStats(
            int codeLength,
            int unknownCodeLength,
            int declarationsCount,
            int unknownDeclarationsCount)
        {
            CodeLength = codeLength;
            UnknownCodeLength = unknownCodeLength;
            DeclarationsCount = declarationsCount;
            UnknownDeclarationsCount = unknownDeclarationsCount;
        }

        public int DeclarationsCount { get; private set; }

        public int UnknownDeclarationsCount { get; private set; }

        public int CodeLength { get; private set; }

        public int UnknownCodeLength { get; private set; }
    }
}
