/*
 * Line text, with a slot for caching, reading back and clearing its precalculated LineComparable
 * words.
 */
namespace Codice.CM.Client.Differences
{
    public interface IDiffLine
    {
        string Content { get; }

        void CachePrecalculatedWords(LineComparable line);
        LineComparable GetPrecalculatedWords();
        void CleanPrecalculatedWords();
    }
}
