using Terminal.Gui;

namespace Codice.CM.Loader.Shell.Htop
{
    /// <summary>
    /// A load bar drawn the htop way, with '|' marks for the filled part.
    /// </summary>
    internal class HtopProgressBar : ProgressBar
    {
        internal HtopProgressBar()
        {
            SegmentCharacter = '|';
        }
    }
}
