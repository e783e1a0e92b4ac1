
/*
 * Records a candidate move between two blocks and its difference count.
 */
namespace Codice.CM.Client.Differences
{
    internal class MoveInfo
    {
        internal DifferencesBlock SourceBlock;
        internal DifferencesBlock CompareBlock;
        internal MoveBlock Move;
        internal int numDiffs;
    }
}
