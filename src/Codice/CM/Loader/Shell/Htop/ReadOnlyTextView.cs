using Terminal.Gui;

namespace Codice.CM.Loader.Shell.Htop
{
    /// <summary>
    /// A text view the user reads but does not edit. Its current row can be set, so a refresh
    /// that replaces the text can bring the cursor back to the row it was on.
    /// </summary>
    internal class ReadOnlyTextView : TextView
    {
        internal ReadOnlyTextView()
        {
            ReadOnly = true;
        }

        /// <summary>
        /// Setting it moves the cursor to the start of that row; the view scrolls to show it.
        /// </summary>
        internal new int CurrentRow
        {
            get { return base.CurrentRow; }
            set { CursorPosition = new Point(0, value); }
        }
    }
}
