/*
 * Holds a progress text and formats it in square brackets for display.
 */
namespace Codice.CM.Client.Differences.Merge
{
    public class Progress
    {
        /// <summary>
        /// The text that describes the progress.
        /// </summary>
        public string ProgressString;

        public Progress(string progress)
        {
            this.ProgressString = progress;
        }

        public string GetTotalString()
        {
            // A text of "50%" gives "[50%]"; a null text gives "[]", since string.Format writes
            // null arguments as empty.
            return string.Format("[{0}]", ProgressString);
        }
    }
}
