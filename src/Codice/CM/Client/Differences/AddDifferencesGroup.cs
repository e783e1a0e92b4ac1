
/*
 * Buffers a run of added diffs that FileDiff later pairs with pending removed lines as
 * replacements or flushes unchanged.
 */
namespace Codice.CM.Client.Differences
{
    internal class AddDifferencesGroup
    {
        public DiffCollection AddedLines;
        /// <summary>
        /// Latest base position in the run; -1 while empty.
        /// </summary>
        public int LastAddedLine;

        public AddDifferencesGroup()
        {
            AddedLines = new DiffCollection();
            LastAddedLine = -1;
        }

        public AddDifferencesGroup(ItemDiff difference)
        {
            AddedLines = new DiffCollection();
            LastAddedLine = difference.BasePosition;
            AddedLines.Add(difference);
        }
    }
}
