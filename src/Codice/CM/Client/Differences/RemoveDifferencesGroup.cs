
/*
 * Buffers a run of removed diffs with consecutive base positions, which FileDiff pairs with added
 * diffs into replacements or flushes unchanged.
 */
namespace Codice.CM.Client.Differences
{
    internal class RemoveDifferencesGroup
    {
        public DiffCollection DeletedLines;
        public int FirstDeletedLine;
        public int LastDeletedLine;

        public RemoveDifferencesGroup() 
        {
            DeletedLines = new DiffCollection();
            // Both bounds at -1 mark an empty group.
            FirstDeletedLine = -1;
            LastDeletedLine = -1;
        }

        public RemoveDifferencesGroup(ItemDiff difference)
        {
            DeletedLines = new DiffCollection();
            FirstDeletedLine = difference.BasePosition;
            // A single removed line both starts and ends the range.
            LastDeletedLine = difference.BasePosition;
            DeletedLines.Add(difference);
        }
    }
}
